using System;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Interface pour les entités qui permet d'exposer les événements
    /// de changement d'état commun sur les propriétés complexes.
    /// </summary>
    /// <remarks>
    /// INotifyPropertyChanging est défini pour les propriétés simple (scalaire), 
    /// cela étend donc la fonctionnalité au propriété complexe
    /// </remarks>
    public interface INotifyComplexPropertyChanging
    {
        /// <summary>
        /// Évènement déclenché lors du changement d'une propriété complexe.
        /// </summary>
        event EventHandler ComplexPropertyChanging;
    }
}
