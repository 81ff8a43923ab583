/*
 * Drains WorkItems on a dedicated thread, running one XML order query per account over a fresh
 * connection and reading every row without keeping it, then raises WorkCompleted from that thread.
 * Callers fill WorkItems before StartWork; one Thread object means work starts once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data.SqlClient;
using System.Configuration;

namespace ZenlaLix
{
    public class QueryWorker
    {
        /// <summary>
        /// Drained one account per query by ExecuteQuery.
        /// </summary>
        public Queue<string> WorkItems = new Queue<string>();
        string connectionString = ConfigurationManager.ConnectionStrings["DBServer"].ConnectionString;
        private Thread t;
        private volatile bool _shouldStop;
        public event QueryWorkerCompletedEventHandler WorkCompleted;
        /// <summary>
        /// {0} takes the quote-escaped account; each order row becomes an OrderData element, and
        /// all five named columns read the same test child.
        /// </summary>
        string sqlcommand = @"SELECT n.query('.'),
	n.value('test[1]', 'nvarchar(100)') AS test,
	n.value('test[1]', 'nvarchar(100)') AS test2,
	n.value('test[1]', 'nvarchar(100)') AS test3,
	n.value('test[1]', 'nvarchar(100)') AS test4,
	n.value('test[1]', 'nvarchar(100)') AS test5
	
FROM
(
SELECT CAST(xmldata AS XML) AS xmldata
FROM (
	SELECT *
	FROM Sales.SalesOrderHeader AS soh
	WHERE AccountNumber = N'{0}'
	FOR XML PATH('OrderData'), ROOT('OrderHeader')
) AS tab(xmldata)
) AS outerTab(xmldata)
CROSS APPLY xmldata.nodes('OrderHeader/OrderData') AS q(n)";

        public QueryWorker()
        {
            // Starting this thread a second time throws ThreadStateException.
            t = new Thread(new ThreadStart(ExecuteQuery));
        }

        public void StartWork()
        {
            t.Start();
        }
        
        //We want to run our thread asynchronusly
        public void ProcessQuery(string sqlcmd)
        {
            this.sqlcommand = sqlcmd;    
            try
            {
            t.Start();
            }
            catch (Exception)
            {
            
            }
        }
        public void JoinThread()
        {
            t.Join();
        }
        public void ExecuteQuery()
        {
            while (WorkItems.Count > 0)
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                using (SqlCommand cmd = cn.CreateCommand())
                {
                    // Doubling quotes keeps the value inside N'{0}': ab'c becomes ab''c.
                    cmd.CommandText = string.Format(sqlcommand,WorkItems.Dequeue().Replace("'", "''"));
                    cn.Open();
                    
                    // Rows are read and discarded; only executing the query matters.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        while (dr.Read())
                        { }
                }
            }
            //let main thread know we're done
            if (WorkCompleted != null)
            {
                // Handlers run on this worker thread, not the caller's.
                WorkCompleted(this);
            }
            
        }
        
    }

    public delegate void QueryWorkerCompletedEventHandler(object Sender);
}
