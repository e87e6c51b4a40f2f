/*
 * Runs the generation steps in order: mail HTML, resource SQL, then merged scripts.
 */
namespace CopyMails
{
    class Program
    {
        static void Main(string[] args)
        {
            CopyHandler.CreateHtml();
            CopyHandler.CreateResourceSQL();
            CopyHandler.CreateSQL();
        }
    }
}
