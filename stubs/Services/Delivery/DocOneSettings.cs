// Stands in for the DocOne document store's location: a folder on this machine (setting "DocOneSettings:RootPath").
namespace valdaRia.Stubs.Services.Delivery;

// DocOne files are kept as <RootPath>/<companyCode>/<fileId>/<file name>.
public class DocOneSettings
{
    public string RootPath { get; set; }
}
