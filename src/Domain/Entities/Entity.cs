using System;
using System.ComponentModel.DataAnnotations;

namespace BribeVik.Framework.Domain.Entities
{
    /// <summary>
    /// A shortcut of Entity for most used primary key type (<see cref="Guid"/>).
    /// </summary>
    [Serializable]
    public abstract class Entity : Entity<Guid>, IEntity
    {

    }
}
