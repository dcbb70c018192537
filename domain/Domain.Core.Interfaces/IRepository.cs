namespace valdaRia.Domain.Core.Interfaces;

// Generic data access shared by every entity repository. Add, AddRange, Update and Remove only
// stage changes for SaveChanges(Async); AddAsync, AddRangeAsync and UpdateRangeAsync also save.
public interface IRepository<TEntity> where TEntity : class
{
    IQueryable<TEntity> GetAll();
    TEntity GetById(params object[] keyValues);
    Task<TEntity> GetByIdAsync(params object[] keyValues);
    void Add(TEntity entity);
    Task AddAsync(TEntity entity);
    void AddRange(IEnumerable<TEntity> entities);
    Task AddRangeAsync(IEnumerable<TEntity> entities);
    void Update(TEntity entity);
    Task UpdateRangeAsync(IEnumerable<TEntity> entities);
    void Remove(TEntity entity);
    void Remove(IEnumerable<TEntity> entities);
    int SaveChanges();
    Task<int> SaveChangesAsync();
    // Detaches the entity and the graph reachable from it from the change tracker.
    void ClearChangeTracker(TEntity entity);
}
