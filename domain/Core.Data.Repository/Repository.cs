/*
 * Wraps one DbSet of the shared context with the lookup, add, update and remove calls that the
 * entity repositories inherit and may override. AddAsync, AddRangeAsync and UpdateRangeAsync save
 * at once. Add, AddRange, Update and both Remove overloads only stage changes until SaveChanges or
 * SaveChangesAsync runs.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

/// <summary>
/// Generic data access over <see cref="ValdaRiaDbContext"/> shared by the entity repositories.
/// </summary>
public class Repository<TEntity> : IRepository<TEntity> where TEntity : class
{
    protected readonly ValdaRiaDbContext Db;
    protected readonly DbSet<TEntity> DbSet;

    public Repository(ValdaRiaDbContext context)
    {
        Db = context;
        DbSet = context.Set<TEntity>();
    }

    public virtual IQueryable<TEntity> GetAll() => DbSet;

    /// <summary>
    /// Find returns an entity that is already tracked with that key without querying the database,
    /// and otherwise loads it. keyValues must follow the order of the key columns.
    /// </summary>
    public virtual TEntity GetById(params object[] keyValues) => DbSet.Find(keyValues);

    public virtual async Task<TEntity> GetByIdAsync(params object[] keyValues) => await DbSet.FindAsync(keyValues);

    public virtual void Add(TEntity entity) => DbSet.Add(entity);

    public virtual async Task AddAsync(TEntity entity)
    {
        await DbSet.AddAsync(entity);
        await Db.SaveChangesAsync();
    }

    public virtual void AddRange(IEnumerable<TEntity> entities) => DbSet.AddRange(entities);

    public virtual async Task AddRangeAsync(IEnumerable<TEntity> entities)
    {
        await DbSet.AddRangeAsync(entities);
        await Db.SaveChangesAsync();
    }

    public virtual void Update(TEntity entity) => DbSet.Update(entity);

    public virtual async Task UpdateRangeAsync(IEnumerable<TEntity> entities)
    {
        DbSet.UpdateRange(entities);
        await Db.SaveChangesAsync();
    }

    public virtual void Remove(TEntity entity) => DbSet.Remove(entity);

    public virtual void Remove(IEnumerable<TEntity> entities) => DbSet.RemoveRange(entities);

    public int SaveChanges() => Db.SaveChanges();

    public Task<int> SaveChangesAsync() => Db.SaveChangesAsync();

    /// <summary>
    /// Detaches the given entity and every entry in the Unchanged state, whatever its type, while
    /// other Added, Modified or Deleted entries stay tracked. The entries are copied to a list
    /// first, so the loop works on a snapshot while their states change.
    /// </summary>
    public void ClearChangeTracker(TEntity entity)
    {
        foreach (var entry in Db.ChangeTracker.Entries().ToList())
        {
            if (ReferenceEquals(entry.Entity, entity) || entry.State == EntityState.Unchanged)
            {
                entry.State = EntityState.Detached;
            }
        }
    }
}
