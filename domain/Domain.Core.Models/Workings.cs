namespace valdaRia.Domain.Core.Models;

// What a product's or job's run produces; stored as an int (Product.WorkingFlag, JobTask.WorkingFlag).
// The upper-case names are aliases used by other callers.
[Flags]
public enum Workings
{
    None = 0,
    Pdf = 1,
    Xml = 2,
    DownloadPhase2 = 4,
    DAEXPORT = 8,
    SYSTEMPRE = 16,
    PDF = Pdf,
    XML = Xml
}
