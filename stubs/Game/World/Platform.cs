// Stand-in for 7 Days to Die's Platform layer and user identifiers (the real game cannot be had here); only what src/ uses.
public class PlatformUserIdentifierAbs
{
    public string PlatformIdentifierString;
    public string ReadablePlatformUserIdentifier;

    public PlatformUserIdentifierAbs(string _platform, string _userId)
    {
        PlatformIdentifierString = _platform;
        ReadablePlatformUserIdentifier = _userId;
    }

    public string CombinedString => PlatformIdentifierString + "_" + ReadablePlatformUserIdentifier;

    public override bool Equals(object obj) => obj is PlatformUserIdentifierAbs other && other.CombinedString == CombinedString;
    public override int GetHashCode() => CombinedString.GetHashCode();
    public override string ToString() => CombinedString;
}

namespace Platform
{
    public static class PlatformManager
    {
        public static PlatformUserIdentifierAbs InternalLocalUserIdentifier = new PlatformUserIdentifierAbs("Local", "LocalPlayer");
        public static PlatformInstance MultiPlatform = new PlatformInstance();
    }

    public class PlatformInstance
    {
        public UserClient User = new UserClient();
    }

    public class UserClient
    {
        /// <summary>
        /// This is always the fixed local identifier here, whereas the game gives the signed-in
        /// platform user's own identifier.
        /// </summary>
        public PlatformUserIdentifierAbs PlatformUserId = PlatformManager.InternalLocalUserIdentifier;
    }
}

