namespace valdaRia.Core.Generator.Models;

// The range of DocOne file ids reserved for a job.
public class DocOneRequestDocOneIdResult
{
    public long NumberStart { get; set; }
    public long NumberEnd { get; set; }
}
