/*
 * Twelve skin placement slots, implicitly numbered from 0 (Head) to 11 (Accessory).
 */
using UnityEngine;
using MoreMountains.Tools;
using Sirenix.OdinInspector;
using System.Linq.Expressions;

namespace Syretec
{
	public enum SkinPlacement
	{
		Head,
		Outfit,
		Legs,
		Feet,
		Hands,
		Back,
		Face,
		Ears,
		Hair,
		Skin,
		Neck,
		Accessory
	}
}
