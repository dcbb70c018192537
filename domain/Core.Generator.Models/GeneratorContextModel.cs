namespace valdaRia.Core.Generator.Models;

// What the document generator knows about a job when it asks this service to store the job's
// transactions (mapped to AddTransactionByJobTaskDto).
public class GeneratorContextModel
{
    public string ETaxNo { get; set; }
    public string GroupId { get; set; }
    public Company Company { get; set; }
    public JobTask JobTask { get; set; }
    public Product Product { get; set; }
    public List<CompanyProfile> CompanyProfiles { get; set; } = new();
    public TemplateToken Template { get; set; }
    public Workings WorkingFlag { get; set; }
    public bool IsDocOne { get; set; }
    public bool SkipSignPdfPrinting { get; set; }
    public string OutputPath { get; set; }
    public string OutputPathToday { get; set; }
    public DocOneRequestDocOneIdResult DocOneRequestDocOneIdResult { get; set; }
}
