/*
 * Spawn takes a parked instance from the prefab's free stack or instantiates a new one and records
 * its prefab. Release starts ReleaseAfter on a runner object that is made on first use and kept
 * across scene loads. After the delay, ReleaseAfter deactivates the instance and pushes it onto
 * its prefab's stack. Only instances made by Spawn are pooled, since any other object has no entry
 * in s_PrefabOf.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Pooled combat VFX (muzzle flashes): spawned instances go back to their pool after a delay.</summary>
    public static class CombatFxPool
    {
        /// <summary>
        /// Parked, inactive instances for each prefab, filled only by ReleaseAfter.
        /// </summary>
        private static readonly Dictionary<GameObject, Stack<GameObject>> s_Free = new Dictionary<GameObject, Stack<GameObject>>();
        /// <summary>
        /// Instance to source prefab; entries are added on Instantiate and never removed here.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> s_PrefabOf = new Dictionary<GameObject, GameObject>();
        private static Runner s_Runner;

        private class Runner : MonoBehaviour
        {
        }

        public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (prefab == null)
                return null;
            GameObject fx = null;
            // Instances destroyed while parked compare equal to null under Unity's test, so the
            // loop pops past them.
            if (s_Free.TryGetValue(prefab, out Stack<GameObject> free))
                while (fx == null && free.Count > 0)
                    fx = free.Pop();
            if (fx == null)
            {
                fx = Object.Instantiate(prefab);
                s_PrefabOf[fx] = prefab;
            }
            fx.transform.SetParent(parent, true);
            fx.transform.position = position;
            fx.transform.rotation = rotation;
            fx.SetActive(true);
            return fx;
        }

        public static void Release(GameObject fx, float delaySeconds)
        {
            if (fx == null)
                return;
            if (s_Runner == null)
            {
                s_Runner = new GameObject("CombatFxPool").AddComponent<Runner>();
                Object.DontDestroyOnLoad(s_Runner.gameObject);
            }
            s_Runner.StartCoroutine(ReleaseAfter(fx, delaySeconds));
        }

        private static IEnumerator ReleaseAfter(GameObject fx, float delaySeconds)
        {
            yield return new WaitForSeconds(delaySeconds);
            // An instance destroyed during the wait, or one that was never spawned here, is
            // dropped instead of pooled.
            if (fx == null || !s_PrefabOf.TryGetValue(fx, out GameObject prefab))
                yield break;
            fx.SetActive(false);
            if (!s_Free.TryGetValue(prefab, out Stack<GameObject> free))
                s_Free[prefab] = free = new Stack<GameObject>();
            free.Push(fx);
        }
    }
}
