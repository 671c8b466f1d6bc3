namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Fonctionnalité de changement de tracking d'un ObjectChangeTracker
    /// </summary>
    public interface IObjectWithChangeTracker
    {
        /// <summary>
        /// Accesseur sur la fonctionnalité de tracking d'une entité.
        /// </summary>
        ObjectChangeTracker ChangeTracker { get; }
    }
}
