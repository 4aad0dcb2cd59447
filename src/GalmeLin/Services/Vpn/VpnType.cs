namespace GalmeLin.Services.Vpn
{
    /// <summary>
    /// The two tunnel kinds: OpenVPN ("fire server") and PPTP ("ice server"). Stored as a number
    /// in vpn-preference.json.
    /// </summary>
    public enum VpnType
    {
        OpenVpn,
        Pptp
    }
}
