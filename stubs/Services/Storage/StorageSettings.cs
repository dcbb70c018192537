// Stands in for the Cloudflare R2 bucket's location: a folder on this machine (setting "StorageSettings:RootPath").
namespace valdaRia.Stubs.Services.Storage;

public class StorageSettings
{
    public string RootPath { get; set; }
}
