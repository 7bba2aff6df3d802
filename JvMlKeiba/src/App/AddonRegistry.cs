/*
 * One add-on pack record: Name, Id, File and Sha256 start as empty strings rather than null, and
 * Size starts at zero.
 */
namespace JvMlKeiba.App;

/// <summary>
/// アドオンパック 1 件分の情報。
/// </summary>
public sealed class AddonPackage
{
    public string Name {get;set;} = "";
    public string Id {get;set;} = "";
    public string File {get;set;} = "";
    public string Sha256 {get;set;} = "";
    public long Size { get; set; }
}
