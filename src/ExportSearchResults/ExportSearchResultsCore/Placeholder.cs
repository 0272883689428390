/*
 * Declares an internal, stateless class with only an empty constructor.
 */
namespace GarbeFen
{
    class Placeholder
    {
        public Placeholder()
        {
        }
    }
}
