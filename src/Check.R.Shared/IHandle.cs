/*
 * Implemented by subscribers to get messages of type T from the aggregator.
 */
namespace Check.R.Shared
{
    public interface IHandle<T>
    {
        void Handle(T message);
    }
}
