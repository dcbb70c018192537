namespace valdaRia.Domain.Core.ViewModels;

// One document of the legacy import: the import payload of that document.
public class SendDataRequestModel
{
    public DataImportModel RawData { get; set; }
}
