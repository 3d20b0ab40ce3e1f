using System.Runtime.InteropServices;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 运行平台信息（设置页显示用）
/// </summary>
public static class PlatformInfo
{
    public static string OsName => OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsMacOS() ? "macOS"
        : OperatingSystem.IsLinux() ? "Linux"
        : RuntimeInformation.OSDescription;

    public static string ArchitectureDisplay => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => "x64 (64 位)",
        Architecture.Arm64 => "ARM64",
        Architecture.X86 => "x86 (32 位)",
        var other => other.ToString()
    };

    public static string RuntimeIdentifier => RuntimeInformation.RuntimeIdentifier;
}
