/*
 * Declares a LinkedIn class that has only an empty constructor.
 */
namespace rallavio
{
    public class LinkedIn
    {
        public LinkedIn()
        {
        }
    }
}
