/*
 * Gives basic create, read, update and delete operations over any entity set in the application
 * context; each write method saves changes at once, so every call is its own unit of work.
 */
using Microsoft.EntityFrameworkCore;
using portBE.Data;

namespace portBE.Repositories
{
    public class GenericRepository<T> : IGenericRepository<T> where T : class
    {
        private readonly ApplicationDbContext _context;
        private readonly DbSet<T> _dbSet;

        public GenericRepository(ApplicationDbContext context)
        {
            _context = context;
            _dbSet = context.Set<T>();
        }

        public async Task<IEnumerable<T>> GetAllAsync() => await _dbSet.ToListAsync();
        /// <summary>
        /// FindAsync looks up by primary key, checking already-tracked entities before querying,
        /// and returns null when no row matches.
        /// </summary>
        public async Task<T?> GetByIdAsync(int id) => await _dbSet.FindAsync(id);
        public async Task AddAsync(T entity)
        {
            await _dbSet.AddAsync(entity);
            await _context.SaveChangesAsync();
        }

        public async Task UpdateAsync(T entity)
        {
            // Update marks the whole entity as modified, so every column is written, not only
            // changed ones.
            _dbSet.Update(entity);
            await _context.SaveChangesAsync();
        }

        public async Task DeleteAsync(int id)
        {
            var entity = await _dbSet.FindAsync(id);
            // A missing id is ignored: nothing is removed and no save takes place.
            if (entity != null)
            {
                _dbSet.Remove(entity);
                await _context.SaveChangesAsync();
            }
        }
    }
}
