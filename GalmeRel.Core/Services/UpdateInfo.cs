/*
 * Describes an available update: its version, download URL, changelog and whether it is mandatory.
 */
namespace GalmeRel.Core.Services;

public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Changelog { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
}
