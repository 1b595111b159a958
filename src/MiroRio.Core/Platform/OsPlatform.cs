namespace MiroRio.Core.Platform;
/// <summary>The supported operating systems.</summary>
public enum OsPlatform
{
    /// <summary>Windows.</summary>
    Windows = 0,

    /// <summary>macOS.</summary>
    MacOs = 1,
}
