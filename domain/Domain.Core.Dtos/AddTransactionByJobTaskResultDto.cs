namespace valdaRia.Domain.Core.Dtos;

public class AddTransactionByJobTaskResultDto
{
    public bool IsSuccess { get; set; }
    // The error message when storing failed.
    public string Message { get; set; }
}
