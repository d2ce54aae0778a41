// Stand-in for the iikoFront SDK (Resto.Front.Api): the change notification's arguments.
namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Created,
        Updated
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }

        public EntityEventType EventType { get; }
    }
}
