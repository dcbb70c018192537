// Stand-in for AutoMapper's ResolveUsing (removed after AutoMapper 7): one extension over MapFrom.
namespace AutoMapper;

public static class ResolveUsingExtensions
{
    /// <summary>Maps the member from a function of the source object (may be a statement lambda).</summary>
    public static void ResolveUsing<TSource, TDestination, TMember, TResult>(
        this IMemberConfigurationExpression<TSource, TDestination, TMember> member,
        Func<TSource, TResult> resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        member.MapFrom((source, _) => resolver(source));
    }
}
