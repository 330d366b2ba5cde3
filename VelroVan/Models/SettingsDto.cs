/*
 * User settings; downloaded games get their folders under GameDataDirectory.
 */
using System.ComponentModel.DataAnnotations;

namespace VelroVan.Models;

public class SettingsDto
{
    [Required]
    public string GameDataDirectory { get; set; } = "";
    public bool PresentationMode { get; set; }
}
