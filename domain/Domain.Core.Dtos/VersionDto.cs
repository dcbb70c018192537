/*
 * Carries one version string under the lowercase member name version.
 */
namespace valdaRia.Domain.Core.Dtos;

public class VersionDto
{
    public string version { get; set; }
}
