using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace BrimeVel.Common {

    /// <summary>
    /// Generic repository interface.
    /// </summary>
    /// <typeparam name="TEntity">
    ///   The type of the entity that is managed by the repository.
    /// </typeparam>
    public interface IRepository<TEntity> : IDisposable where TEntity : class, new() {

        /// <summary>
        /// Retrieves the specified entity.
        /// </summary>
        /// <param name="id">
        ///   The unique ID of the entity to retrieve.
        /// </param>
        /// <returns>
        ///   The entity, or <see langword="null"/> if the entity was not found in the repository.
        /// </returns>
        TEntity Get(Object id);

        /// <summary>
        /// Retrieves the specified entity.
        /// </summary>
        /// <param name="id">
        ///   The unique ID of the entity to retrieve.
        /// </param>
        /// <param name="cancellationToken">
        ///   An optional cancellation token.
        /// </param>
        /// <returns>
        ///   A <see cref="Task"/> that will provide the result value when the asynchronous operation
        ///   completes.
        /// </returns>
        Task<TEntity> GetAsync(Object id, CancellationToken cancellationToken);

        /// <summary>
        /// Retrieves all entities from the repository.
        /// </summary>
        /// <returns>
        ///   All entities from the repository.
        /// </returns>
        IEnumerable<TEntity> GetAll();

        /// <summary>
        /// Retrieves all entities from the repository.
        /// </summary>
        /// <param name="cancellationToken">
        ///   An optiona cancellation token.
        /// </param>
        /// <returns>
        ///   A <see cref="Task"/> that will provide the result value when the asynchronous operation
        ///   completes.
        /// </returns>
        Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Retrieves entities matching the provided predicate.
        /// </summary>
        /// <param name="predicate">
        ///   The predicate to evaluate for each entity.
        /// </param>
        /// <returns>
        ///   All entities for which the provided <paramref name="predicate"/> returns <see langword="true"/>.
        /// </returns>
        IEnumerable<TEntity> Find(Expression<Func<TEntity, Boolean>> predicate);

        /// <summary>
        /// Retrieves entities matching the provided predicate.
        /// </summary>
        /// <param name="predicate">
        ///   The predicate to evaluate for each entity.
        /// </param>
        /// <param name="cancellationToken">
        ///   An optiona cancellation token.
        /// </param>
        /// <returns>
        ///   A <see cref="Task"/> that will provide the result value when the asynchronous operation
        ///   completes.
        /// </returns>
        Task<IEnumerable<TEntity>> FindAsync(Expression<Func<TEntity, Boolean>> predicate, CancellationToken cancellationToken);

        /// <summary>
        /// Inserts the specified entity.
        /// </summary>
        /// <param name="entity">
        ///   The entity to insert.
        /// </param>
        void Create(TEntity entity);

        /// <summary>
        /// Inserts the specified entity.
        /// </summary>
        /// <param name="entity">
        ///   The entity to insert.
        /// </param>
        /// <param name="cancellationToken">
        ///   An optional cancellation token.
        /// </param>
        /// <returns>
        ///   A <see cref="Task"/> that will represent the completion of the asynchronous operation.
        /// </returns>
        Task CreateAsync(TEntity entity, CancellationToken cancellationToken);

        /// <summary>
        /// Updates the specified entity.
        /// </summary>
        /// <param name="entity">
        ///   The entity to update.
        /// </param>
        void Update(TEntity entity);

        /// <summary>
        /// Updates the specified entity.
        /// </summary>
        /// <param name="entity">
        ///   The entity to update.
        /// </param>
        /// <param name="cancellationToken">
        ///   An optional cancellation token.
        /// </param>
        /// <returns>
        ///   A <see cref="Task"/> that will represent the completion of the asynchronous operation.
        /// </returns>
        Task UpdateAsync(TEntity entity, CancellationToken cancellationToken);

        /// <summary>
        /// Deletes the specified entity from the repository.
        /// </summary>
        /// <param name="entity">
        ///   The entity to delete.
        /// </param>
        void Delete(TEntity entity);

        /// <summary>
        /// Deletes the specified entity from the repository.
        /// </summary>
        /// <param name="entity">
        ///   The entity to delete.
        /// </param>
        /// <param name="cancellationToken">
        ///   An optional cancellation token.
        /// </param>
        /// <returns>
        ///   A <see cref="Task"/> that will represent the completion of the asynchronous operation.
        /// </returns>
        Task DeleteAsync(TEntity entity, CancellationToken cancellationToken);

        /// <summary>
        /// Refreshes the specified entity from the data store.
        /// </summary>
        /// <param name="entity">
        ///   The entity to refresh.
        /// </param>
        void Reload(TEntity entity);

    }
}
