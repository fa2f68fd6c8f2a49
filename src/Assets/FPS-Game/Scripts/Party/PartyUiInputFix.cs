/*
 * Leaves each EventSystem in the scene driven only by the Input System UI module. Its execution
 * order of -10000 makes this Awake run ahead of default-order scripts. If no EventSystem exists,
 * including inactive ones, it creates one with a fresh module and stops there. Otherwise it works
 * through every EventSystem: it strips every other BaseInputModule, adds the Input System module
 * if it is missing, resets that module to the default actions and enables it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Makes every EventSystem use only the Input System UI module, removing any other
    /// input modules and creating an EventSystem if none exists.
    /// Must run before any other EventSystem updates.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public class PartyUiInputFix : MonoBehaviour
    {
        private void Awake()
        {
            EventSystem[] systems = FindObjectsByType<EventSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (systems.Length == 0)
            {
                GameObject root = new GameObject("EventSystem");
                root.AddComponent<EventSystem>();
                root.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
                return;
            }

            for (int i = 0; i < systems.Length; i++)
            {
                EventSystem es = systems[i];
                if (es == null)
                    continue;

                BaseInputModule[] modules = es.GetComponents<BaseInputModule>();
                for (int j = 0; j < modules.Length; j++)
                {
                    if (modules[j] != null && !(modules[j] is InputSystemUIInputModule))
                        DestroyImmediate(modules[j]);
                }

                InputSystemUIInputModule input = es.GetComponent<InputSystemUIInputModule>();
                if (input == null)
                    input = es.gameObject.AddComponent<InputSystemUIInputModule>();

                // Runs on existing modules too, replacing whatever actions they had with the
                // defaults.
                input.AssignDefaultActions();
                input.enabled = true;
            }
        }
    }
}
