/*
 * Constructs a QueryGenerator, whose constructor runs and waits for all query work.
 */
using System.Data.SqlClient;
using System.Data.Common;


namespace ZenlaLix
{
    class Program
    {
        
        static void Main(string[] args)
        {
            
            QueryGenerator qg = new QueryGenerator();
            
        }

    }
}
