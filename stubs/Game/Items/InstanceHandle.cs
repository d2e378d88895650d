// Stand-in for 7 Days to Die's AssetManagement.InstanceHandle<T> (the real game cannot be had here); only what src/ uses.
namespace AssetManagement
{
    public struct InstanceHandle<T>
    {
        public T Instance;

        public InstanceHandle(T _instance)
        {
            Instance = _instance;
        }
    }
}
