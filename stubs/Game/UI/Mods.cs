// Stand-in for 7 Days to Die's mod loading (IModApi, Mod, ModEvents) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public partial class Mod
{
    public string Path { get; set; }
    public string VersionString { get; set; }
}

// Game events that mods register handlers for; the host raises one with Invoke.
public static class ModEvents
{
    public struct SUnityUpdateData
    {
    }

    public delegate void ModEventHandlerDelegate<TData>(ref TData _data);

    public class ModEvent<TData>
    {
        public List<ModEventHandlerDelegate<TData>> handlers = new List<ModEventHandlerDelegate<TData>>();

        public void RegisterHandler(ModEventHandlerDelegate<TData> _handler)
        {
            handlers.Add(_handler);
        }

        public void Invoke(ref TData _data)
        {
            foreach (ModEventHandlerDelegate<TData> handler in handlers.ToArray())
            {
                handler(ref _data);
            }
        }
    }

    public static readonly ModEvent<SUnityUpdateData> UnityUpdate = new ModEvent<SUnityUpdateData>();
}
