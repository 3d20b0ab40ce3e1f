/*
 * Supplies the program version, a fixed description of this machine, and an identifier derived
 * from the machine name and the OS architecture.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 本机与程序版本信息（登录请求、接口请求头、日志使用）
/// </summary>
public static class MachineIdentifier
{
    /// <summary>
    /// 程序版本号，如 1.0.0
    /// </summary>
    public static string AppVersion { get; } = typeof(MachineIdentifier).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Built once from environment values at first use; the device type is always "PC".
    /// </summary>
    public static MachineInfo MachineInfoInstance { get; } = new(
        "PC",
        Environment.MachineName,
        RuntimeInformation.OSArchitecture.ToString(),
        PlatformInfo.OsName,
        Environment.OSVersion.VersionString,
        AppVersion);

    /// <summary>
    /// 本机标识：由机器名与系统架构算出，同一台机器每次相同
    /// </summary>
    public static string GetMachineId()
    {
        // Hashing "name|architecture" with SHA-256 makes the identifier stable across runs on one
        // machine, but two machines with the same name and architecture get the same value.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + RuntimeInformation.OSArchitecture));
        // Only the first 16 of the 32 hash bytes are used, which gives 32 uppercase hexadecimal
        // characters.
        return Convert.ToHexString(bytes, 0, 16);
    }

    public sealed record MachineInfo(string DeviceType, string DeviceBrand, string DeviceModel, string OsName, string OsVersion, string AppVersion);
}
