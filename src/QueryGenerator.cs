using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Data.SqlClient;
using System.Configuration;


namespace ZenlaLix
{
    /// <summary>
    /// Splits the distinct accounts across maxworkers threads, one query per account.
    /// </summary>
    class QueryGenerator
    {
        bool workerFinished;
        int workerItems;
        string connectionString = ConfigurationManager.ConnectionStrings["DBServer"].ConnectionString;
        string sqlcmd = @"SELECT DISTINCT AccountNumber 
FROM Sales.SalesOrderHeader";
        Queue<string> Accounts = new Queue<string>();
        int maxworkers = 10;

        public QueryGenerator()
        {
            
            //Fill a Queue with Accounts
            using (SqlConnection cn = new SqlConnection(connectionString))
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = sqlcmd;
                cn.Open();
                
                using (SqlDataReader dr = cmd.ExecuteReader())
                    while (dr.Read())
                        Accounts.Enqueue(dr.GetString(0));
                        
            }

            // Integer division, e.g. 1005 accounts over 10 workers gives 100 each and leaves 5 for
            // the last worker. With fewer than 10 accounts this is 0, and the last worker gets
            // them all.
            workerItems = Accounts.Count / maxworkers;
            
            // Each worker's queue is filled before StartWork, so its thread never sees a partly
            // filled queue.
            for (int workers = 0, count = maxworkers; workers < count; workers++)
            {
                QueryWorker qw = new QueryWorker();
	            
                for (int work = 0; work < workerItems; work++)
                {
                    qw.WorkItems.Enqueue(Accounts.Dequeue());
                    
                }
                
                //add any remainder items to our last worker
                if (workers == count - 1)
                {
                    while (Accounts.Count > 0)
                    {
                        qw.WorkItems.Enqueue(Accounts.Dequeue());
                    }
                }
                //hook the worker's completed event
                qw.WorkCompleted += new QueryWorkerCompletedEventHandler(qw_WorkCompleted);
                
                //run our query worker thread
                qw.StartWork();
                

            }
            
            // maxworkers now counts running workers and is lowered by qw_WorkCompleted; the loop
            // ends at zero.
            while (maxworkers > 0)
            {
                Thread.Sleep(1000);
            }
            
        }

        /// <summary>
        /// Called once for each WorkCompleted event raised by a worker.
        /// </summary>
        void qw_WorkCompleted(object sender)
        {
            //count our finished threads
            Interlocked.Decrement(ref maxworkers);
        }

        
        protected void WaitForThreads()
        {
            // NOTE
            // Just waiting for an AutoResetEvent won't work here. The events are set on
            // threads that potentially last longer than the signalling thread has to wait.
            // (This results in a blocking issue.)
            int maxThreads, tmp;
            int currFree = 0;
            int nRetries = 300;
            // Polls up to 300 times, one second apart, so about five minutes at most, until every
            // pool thread is free.
            while ( nRetries-- > 0 )
            {
                ThreadPool.GetMaxThreads ( out maxThreads, out tmp );
                ThreadPool.GetAvailableThreads ( out currFree, out tmp );
                if ( currFree == maxThreads )
                    break;
                System.Threading.Thread.Sleep ( TimeSpan.FromMilliseconds ( 1000 ) );
            }
        }

    }
}
