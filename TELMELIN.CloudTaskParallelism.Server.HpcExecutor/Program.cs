using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace TELMELIN.CloudTaskParallelism.Server.HpcExecutor
{
	public class Program
	{
		/// <summary>
		/// Hosts TaskExecutionService as App.config sets it up, until Enter is pressed or standard
		/// input ends.
		/// </summary>
		public static void Main(string[] args)
		{
			using (ServiceHost host = new ServiceHost(typeof(TaskExecutionService)))
			{
				host.Open();
				foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
				{
					Console.WriteLine("Listening on {0}", endpoint.Address);
				}
				Console.ReadLine();
			}
		}
	}
}
