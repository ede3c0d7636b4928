/*
 * Tracks which objects have registered themselves as waiting, and Pending reports whether any
 * registered object is still alive and active.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.GUI.Kit
{
	public static class KitCancel
	{
		private static readonly HashSet<object> _waiting = new HashSet<object>();

		public static bool Pending
		{
			get
			{
				// Destroyed or inactive GameObjects and Components are dropped first. Registered
				// objects of any other type stay until Wait removes them.
				_waiting.RemoveWhere((object w) => (w is GameObject gameObject) ? (gameObject == null || !gameObject.activeInHierarchy) : (w is Component component && (component == null || !component.gameObject.activeInHierarchy)));
				return _waiting.Count > 0;
			}
		}

		public static void Wait(object who, bool on)
		{
			if (on)
			{
				_waiting.Add(who);
			}
			else
			{
				_waiting.Remove(who);
			}
		}
	}
}
