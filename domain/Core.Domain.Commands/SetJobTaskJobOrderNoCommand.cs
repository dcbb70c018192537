/*
 * Asks JobTaskCommandHandler to set JobOrderNo on the job task with this EtaxNo, replacing any
 * earlier value.
 */
using MediatR;

namespace valdaRia.Core.Domain.Commands;

public class SetJobTaskJobOrderNoCommand : IRequest<bool>
{
    public SetJobTaskJobOrderNoCommand()
    {
    }

    public SetJobTaskJobOrderNoCommand(string etaxNo, string jobOrderNo)
    {
        EtaxNo = etaxNo;
        JobOrderNo = jobOrderNo;
    }

    public string EtaxNo { get; set; }
    public string JobOrderNo { get; set; }
}
