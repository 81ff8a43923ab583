using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZenlaLix
{
    public class QueryWorkerTests
    {
        static readonly string data = Path.Combine(AppContext.BaseDirectory, "SalesOrderHeader.tsv");
        /// <summary>
        /// Started once for the class, so every test talks to the same listener and Batches queue.
        /// </summary>
        static readonly SqlServer server = Start();

        static SqlServer Start()
        {
            SqlServer s = new SqlServer(data);
            s.Start();
            return s;
        }

        [Fact]
        public void ProgramQueriesEachAccountOnceAndEnds()
        {
            int before = server.Batches.Count;
            Process program = Process.Start(new ProcessStartInfo("dotnet", "ZenlaLix.dll") { WorkingDirectory = AppContext.BaseDirectory });
            Assert.True(program.WaitForExit(120000));
            Assert.Equal(0, program.ExitCode);

            var batches = server.Batches.Skip(before).ToList();
            // Drops the first two lines and groups the rest by their third field, one group per
            // distinct value.
            var accounts = File.ReadLines(data).Skip(2).GroupBy(l => l.Split('\t')[2]).ToList();
            // One DISTINCT batch plus exactly one batch per account.
            Assert.Equal(accounts.Count + 1, batches.Count);
            Assert.Single(batches, b => b.Text.Contains("DISTINCT AccountNumber"));
            // Each account's batch is found by its N'' literal with quotes doubled, and its row
            // count must match the group's size.
            foreach (var account in accounts)
                Assert.Equal(account.Count(), Assert.Single(batches, b => b.Text.Contains("N'" + account.Key.Replace("'", "''") + "'")).Rows);
        }

        [Fact]
        public void ProcessQueryRunsCallersTextThenRaisesWorkCompletedOnce()
        {
            string sql = "SELECT n.query('.'), n.value('TotalDue[1]', 'money') AS due FROM (SELECT * FROM Sales.SalesOrderHeader"
                + " WHERE AccountNumber = N'{0}' FOR XML PATH('Order'), ROOT('Orders')) AS t(x) CROSS APPLY x.nodes('Orders/Order') AS q(n)";
            QueryWorker worker = new QueryWorker();
            worker.WorkItems.Enqueue("10-4020-000676");
            // The apostrophe checks that the worker doubles quotes in the text it sends.
            worker.WorkItems.Enqueue("10-4020-O'Brien");
            int before = server.Batches.Count, completed = 0, answered = 0;
            // The batch count is taken when the event fires, so (1, 2) means it fired once, after
            // both items were answered.
            worker.WorkCompleted += sender => { completed++; answered = server.Batches.Count - before; };

            worker.ProcessQuery(sql);
            worker.JoinThread();
            Assert.Equal(new[] { string.Format(sql, "10-4020-000676"), string.Format(sql, "10-4020-O''Brien") },
                server.Batches.Skip(before).Select(b => b.Text));
            Assert.Equal((1, 2), (completed, answered));

            // With the queue now empty, this call must not raise the event again.
            worker.ProcessQuery(sql);
            Assert.Equal(1, completed);
        }
    }
}
