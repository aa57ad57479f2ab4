/*
 * Holds the inspector settings for a procedural stone wall: the folder of tile sprites, the grid
 * size, the seed and jitter limits for randomization, and the sorting layer and order. They are
 * exposed as read-only properties, and only the seed can be changed from code.
 */
using System;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Settings for the procedural stone wall tiler: tile source folder, grid size,
    /// randomization and sorting.
    /// </summary>
    public class StoneWallTiler : MonoBehaviour
    {
        [Header("Tile Source")]
        [Tooltip("Project-relative path to the folder containing stone wall tile sprites.")]
        [SerializeField] private string tileFolderPath =
            "Assets/MelsaVik/Addressable Groups/LionsLabyrinthEnvironment/StoneWallTiles";

        /// <summary>
        /// Grid units turn into pixels through the constants at the end, so the default 20 by 10
        /// grid is 1280 by 800 pixels.
        /// </summary>
        [Header("Wall Dimensions")]
        [Tooltip("Wall width in grid units (1 unit = 64 pixels wide).")]
        [Min(1)]
        [SerializeField] private int wallWidthUnits = 20;
        [Tooltip("Wall height in grid units (1 unit = 80 pixels tall).")]
        [Min(1)]
        [SerializeField] private int wallHeightUnits = 10;

        [Header("Randomization")]
        [SerializeField] private int seed = 42;
        [Tooltip("Max random rotation per tile in degrees.")]
        [Range(0f, 5f)]
        [SerializeField] private float maxRotationJitter = 2f;
        [Tooltip("Max random position offset per tile in Unity units.")]
        [Range(0f, 0.05f)]
        [SerializeField] private float maxPositionJitter = 0.01f;

        [Header("Rendering")]
        [SerializeField] private string sortingLayerName = "Default";
        [SerializeField] private int sortingOrder = 0;

        public string TileFolderPath => tileFolderPath;
        public int WallWidthUnits => wallWidthUnits;
        public int WallHeightUnits => wallHeightUnits;
        public int Seed => seed;
        public float MaxRotationJitter => maxRotationJitter;
        public float MaxPositionJitter => maxPositionJitter;
        public string SortingLayerName => sortingLayerName;
        public int SortingOrder => sortingOrder;

        /// <summary>
        /// Replaces the serialized seed at runtime. The other settings change only through the
        /// inspector.
        /// </summary>
        public void SetSeed(int newSeed) => seed = newSeed;

        /// <summary>
        /// 64 px/unit width, 80 px/unit height.
        /// </summary>
        public const float PixelsPerUnitWidth = 64f;
        /// <summary>
        /// Units are taller than they are wide, 64 by 80 pixels, which gives each grid cell a 4:5
        /// shape.
        /// </summary>
        public const float PixelsPerUnitHeight = 80f;
    }
}
