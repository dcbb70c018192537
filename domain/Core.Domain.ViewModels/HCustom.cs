namespace valdaRia.Core.Domain.ViewModels;

// Free custom fields of a document; stored as JSON when the company imports custom data.
// Custom32 ("ใบแนบท้าย") must be "E" or "S" and Custom33, when set, the issue date text, or a
// company that skips signing marks the document done without RD.
public class HCustom
{
    public string Custom1 { get; set; }
    public string Custom2 { get; set; }
    public string Custom3 { get; set; }
    public string Custom4 { get; set; }
    public string Custom5 { get; set; }
    public string Custom6 { get; set; }
    public string Custom7 { get; set; }
    public string Custom8 { get; set; }
    public string Custom9 { get; set; }
    public string Custom10 { get; set; }
    public string Custom11 { get; set; }
    public string Custom12 { get; set; }
    public string Custom13 { get; set; }
    public string Custom14 { get; set; }
    public string Custom15 { get; set; }
    public string Custom16 { get; set; }
    public string Custom17 { get; set; }
    public string Custom18 { get; set; }
    public string Custom19 { get; set; }
    public string Custom20 { get; set; }
    public string Custom21 { get; set; }
    public string Custom22 { get; set; }
    public string Custom23 { get; set; }
    public string Custom24 { get; set; }
    public string Custom25 { get; set; }
    public string Custom26 { get; set; }
    public string Custom27 { get; set; }
    public string Custom28 { get; set; }
    public string Custom29 { get; set; }
    public string Custom30 { get; set; }
    public string Custom31 { get; set; }
    public string Custom32 { get; set; }
    public string Custom33 { get; set; }
    public string Custom34 { get; set; }
    public string Custom35 { get; set; }
    public string Custom36 { get; set; }
    public string Custom37 { get; set; }
    public string Custom38 { get; set; }
    public string Custom39 { get; set; }
    public string Custom40 { get; set; }
}
