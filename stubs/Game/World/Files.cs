// Stand-in for 7 Days to Die's GameIO, PathAbstractions and DataLoader (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using System.IO;

// The save game and the user's data live beside the program.
public static class GameIO
{
    public static string saveGameDir = Path.Combine(System.AppContext.BaseDirectory, "Saves", "World", "Game");
    public static string userGameDataDir = Path.Combine(System.AppContext.BaseDirectory, "UserData");

    public static string GetSaveGameDir() => saveGameDir;

    public static string GetUserGameDataDir() => userGameDataDir;
}

public static class PathAbstractions
{
    public enum EAbstractedLocationType { Mods }

    public struct AbstractedLocation
    {
        public EAbstractedLocationType Type;
        public string Name;
        public string FullPath;
        public string RelativePath;
        public bool IsFolder;

        public AbstractedLocation(EAbstractedLocationType _type, string _name, string _fullPath, string _relativePath, bool _isFolder)
        {
            Type = _type;
            Name = _name;
            FullPath = _fullPath;
            RelativePath = _relativePath;
            IsFolder = _isFolder;
        }
    }
}

// Game assets (models, fonts) are not in this stand-in; an asset path answers only what was registered under it.
public static class DataLoader
{
    public static readonly Dictionary<string, object> assets = new Dictionary<string, object>();

    public static T LoadAsset<T>(string _assetPath, bool _ignoreDlcEntitlements = false) where T : class =>
        _assetPath != null && assets.TryGetValue(_assetPath, out object asset) ? asset as T : null;
}
