using AutoMapper;
using EventBus.Abstractions;

namespace valdaRia.Delivery.Domain.IntegrationEventHandlers;

// Adds the user row when the user is new, otherwise copies the reported profile onto it.
public class UpdateUserEventHandler : IIntegrationEventHandler<UpdateUserEvent>
{
    private const string SystemName = "valdaRia System";

    private readonly IUserRepository userRepository;
    private readonly IMapper mapper;

    public UpdateUserEventHandler(IUserRepository userRepository, IMapper mapper)
    {
        this.userRepository = userRepository;
        this.mapper = mapper;
    }

    public async Task Handle(UpdateUserEvent @event)
    {
        var dto = @event.User;
        if (dto == null || string.IsNullOrWhiteSpace(dto.UserId))
        {
            return;
        }

        var now = ZonedDateTime.ZonedDateTimeHelper.Now;
        var user = await userRepository.GetByIdAsync(dto.UserId);
        if (user == null)
        {
            user = mapper.Map<User>(dto);
            user.IsActive = true;
            user.DateCreated = now;
            user.CreatedBy = SystemName;
            userRepository.Add(user);
        }
        else
        {
            mapper.Map(dto, user);
            user.DateModified = now;
            user.ModifiedBy = SystemName;
            userRepository.Update(user);
        }

        // The HR profile fills FullName; DisplayName is the name the user row shows.
        user.DisplayName = dto.DisplayName ?? dto.FullName ?? user.DisplayName;

        await userRepository.SaveChangesAsync();
    }
}
