// Stand-in for the Input System package's InputAction, InputActionAsset and the UI input module
// (UnityEngine.InputSystem.UI.InputSystemUIInputModule): enable state and the assigned actions asset only.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public InputAction(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        public bool enabled { get; private set; }

        public void Enable() => enabled = true;

        public void Disable() => enabled = false;
    }

    public class InputActionAsset : ScriptableObject
    {
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        public InputActionAsset actionsAsset { get; set; }

        public void AssignDefaultActions()
        {
            InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "DefaultInputActions";
            actionsAsset = asset;
        }
    }
}
