/*
 * Builds login requests: a full positional form plus shortcuts for account-password, phone-code
 * and scan-code login. Each shortcut blanks its unused credentials and goes through one private
 * constructor, which fills device, OS and app-version fields from MachineIdentifier's shared
 * instance and takes the client type from Utils.
 */
using System;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 登录请求。
/// </summary>
/// <param name="LoginType"> 登录类型，默认5=login；1=登录重定向2=phone3=验证码登录4=三方登录5=login6=mobile/validate/code7=mobile/validate/login8=mobile/validate/forget/code9=mobile/checkNum10=退出登录11=扫码登录id=code14=email/checkNum15=email/validate/code16=email/validate/forget/code17=email/validate/login18=alipay/web20=me/profile</param>
/// <param name="ClientType">设备类型，10=WEB；28=IOS；30=Android</param>
public record LoginRequest(string Name, string Password, string ClientId, string Captcha, string DeviceType, string DeviceBrand, string DeviceModel, string OsName, string OsVersion, string Version, string ScanCode, string? Phone = null, int LoginType = 5, int ClientType = 2) {


    /// <summary>
    /// 账户密码登录。
    /// </summary>
    public LoginRequest(string Name, string Password, string ClientId, string Captcha) : this(Name, Password, ClientId, Captcha, string.Empty, string.Empty) {

    }

    /// <summary>
    /// 手机验证码登录。
    /// </summary>
    public LoginRequest(string Phone, string Captcha) : this(string.Empty, string.Empty, string.Empty, Captcha, string.Empty, Phone) {
        
        // The chained constructor passes LoginType 5, so it is overwritten here afterward.
        this.LoginType = 3;
    }

    /// <summary>
    /// 扫码登录。
    /// </summary>
    public LoginRequest(string ScanCode) : this(string.Empty, string.Empty, string.Empty, string.Empty, ScanCode, string.Empty) {
        // Same override as the phone form, giving 11 instead of the default 5.
        this.LoginType = 11;
    }

    /// <summary>
    /// Phone arrives as an empty string, never null, from the account and scan forms.
    /// </summary>
    private LoginRequest(string Name, string Password, string ClientId, string Captcha, string ScanCode, string Phone)
        : this(Name, Password, ClientId, Captcha, MachineIdentifier.MachineInfoInstance.DeviceType, MachineIdentifier.MachineInfoInstance.DeviceBrand, MachineIdentifier.MachineInfoInstance.DeviceModel, MachineIdentifier.MachineInfoInstance.OsName, MachineIdentifier.MachineInfoInstance.OsVersion, MachineIdentifier.MachineInfoInstance.AppVersion, ScanCode, Phone, 5, 2) {
        // Replaces the literal 2 passed above; only the public positional constructor keeps a
        // caller-given ClientType.
        this.ClientType = Utils.GetRequestClientTypeId();
    }

}
