// Stand-in for FishNet (the network library): the spawnable prefab collections of a NetworkManager.
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing.Object
{
    public abstract class PrefabObjects : ScriptableObject
    {
        public abstract int GetObjectCount();

        public abstract NetworkObject GetObject(bool asServer, int id);

        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false);
    }

    public class SinglePrefabObjects : PrefabObjects
    {
        [SerializeField]
        private List<NetworkObject> _prefabs = new List<NetworkObject>();

        public List<NetworkObject> Prefabs => _prefabs;

        public override int GetObjectCount() => _prefabs.Count;

        /// <summary>
        /// An id out of range gives null here with no message, whereas FishNet logs an error as
        /// well as returning null.
        /// </summary>
        public override NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;

        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (networkObject == null || (checkForDuplicates && _prefabs.Contains(networkObject)))
                return;
            _prefabs.Add(networkObject);
        }
    }

    public class DefaultPrefabObjects : SinglePrefabObjects
    {
    }
}
