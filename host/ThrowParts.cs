// The parts of MainScene that throws play on, as the scene and its prefabs hold them: each die prefab (one per
// type) is a body with its collider and its face markers as its first children, the dice land on a floor, the dart
// prefab has its collider, and the quest board's flyers are targets (QuestFlyerTarget, a collider) standing before
// the dart launcher, left to right, where its throws reach them. The dice prefabs sit out of the world in their
// inactive holder, active themselves as prefab assets are (their copies are live); the dart prefab is inactive.
// Darts are on a layer of their own that, as in the project's physics settings, does not collide with itself (all
// phones flick at once, from one spawn point); the launcher maps a flick's drag speed (px/s) to its launch speed.
using System.Linq;
using System.Reflection;
using Syretec;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class ThrowParts
    {
        const int DartLayer = 8;

        static readonly (string field, DiceType type)[] DicePrefabs =
        {
            ("d4Prefab", DiceType.D4), ("d4TPrefab", DiceType.D4), ("d6Prefab", DiceType.D6), ("d8Prefab", DiceType.D8),
            ("d10Prefab", DiceType.D10), ("d12Prefab", DiceType.D12), ("d20Prefab", DiceType.D20),
        };

        public static void Place(GameObject[] roots)
        {
            DiceLauncher dice = roots.Select(r => r.GetComponentInChildren<DiceLauncher>(true)).FirstOrDefault(l => l != null);
            if (dice != null) PlaceDice(dice);
            DartLauncher darts = roots.Select(r => r.GetComponentInChildren<DartLauncher>(true)).FirstOrDefault(l => l != null);
            QuestBoard board = roots.Select(r => r.GetComponentInChildren<QuestBoard>(true)).FirstOrDefault(b => b != null);
            if (darts != null && board != null) PlaceFlyers(darts, board);
        }

        static void PlaceDice(DiceLauncher launcher)
        {
            // The body and its box are on the die itself (the filled references made them parts of their own).
            var template = (DeterministicDice)Get(launcher, "d20Prefab");
            Object.DestroyImmediate(template.myRigidbody.gameObject);
            template.myRigidbody = template.gameObject.AddComponent<Rigidbody>();
            Object.DestroyImmediate(((Collider)Get(template, "physicsCollider")).gameObject);
            template.GetType().GetField("physicsCollider", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(template, template.gameObject.AddComponent<BoxCollider>());
            foreach (var (field, type) in DicePrefabs)
            {
                DeterministicDice die = field == "d20Prefab" ? template : Object.Instantiate(template, template.transform.parent);
                die.name = field;
                die.diceType = type;
                int sides = DeterministicDice.GetNumberOfSides(type);
                for (int i = 0; i < sides; i++)
                {
                    // Faces spread evenly over the die (a spiral over the sphere), 1 to N.
                    float y = 1f - (2f * i + 1f) / sides, r = Mathf.Sqrt(1f - y * y), a = i * 2.39996f;
                    var face = new GameObject("Face" + (i + 1));
                    face.transform.SetParent(die.transform, false);
                    face.transform.localPosition = new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a)) * 0.5f;
                    face.transform.SetSiblingIndex(i);
                }
                launcher.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(launcher, die);
            }

            var floor = new GameObject("Floor");
            floor.transform.SetParent(launcher.transform, false);
            floor.transform.localPosition = new Vector3(0f, -1.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            // The cage entrance's sensor is a trigger.
            if (Get(launcher, "physicalCageEntranceHandler") is PhysicalCageEntranceHandler cage && Get(cage, "entranceWallTriggerSensor") is Collider sensor)
                sensor.isTrigger = true;
        }

        static void PlaceFlyers(DartLauncher launcher, QuestBoard board)
        {
            // The dart range stands apart from the dice.
            launcher.transform.position = new Vector3(0f, 0f, -50f);
            var dart = (Dart)Get(launcher, "dartPrefab");
            dart.gameObject.SetActive(false);
            dart.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.4f);
            dart.gameObject.layer = DartLayer;
            Physics.IgnoreLayerCollision(DartLayer, DartLayer);
            // A slow flick (or none) launches at 20 m/s, a hard one (3000 px/s and up) at 40: both reach the flyers.
            launcher.GetType().GetField("webSpeedToUnityLaunchSpeedAnimationCurve", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(launcher, AnimationCurve.Linear(0f, 20f, 3000f, 40f));
            var spawn = (Transform)Get(launcher, "spawnPoint");
            // The board stands in the launcher's world, not on a screen canvas.
            board.transform.SetParent(launcher.transform, false);
            // Three flyers of their own (the filled references share one).
            if (board.questOption2 == board.questOption1) board.questOption2 = Object.Instantiate(board.questOption1, board.questOption1.transform.parent);
            if (board.questOption3 == board.questOption1) board.questOption3 = Object.Instantiate(board.questOption1, board.questOption1.transform.parent);
            QuestBoardOptionFlyer[] flyers = { board.questOption1, board.questOption2, board.questOption3 };
            for (int i = 0; i < flyers.Length; i++)
            {
                flyers[i].name = "questOption" + (i + 1);
                flyers[i].gameObject.AddComponent<QuestFlyerTarget>().SetFlyerIndex(i);
                flyers[i].gameObject.AddComponent<BoxCollider>().size = new Vector3(3f, 4f, 1f);
                flyers[i].transform.position = spawn.position + new Vector3((i - 1) * 3.6f, 4f, 10f);
            }
        }

        static object Get(object owner, string field) => owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }
}
