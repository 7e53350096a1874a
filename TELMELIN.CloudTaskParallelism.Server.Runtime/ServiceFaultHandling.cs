using System;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Fault;
using System.ServiceModel;

namespace TELMELIN.CloudTaskParallelism.Server.Runtime
{
	/*
	 * Helps to handle detailed exceptions over (service proxy to service
	 * implementation) boundaries.
	 */
	public class ServiceFaultHandling
	{
		/*
		 * Creates a FaultException that preserves the message chain.
		 */
		public static FaultException CreateFaultException(Exception e)
		{
			var distributionFault = new TaskDistributionFault();
			
			// Grab the entire message and return as a fault
			distributionFault.Description = e.Message;
			// Appends each inner message after one space, outermost first: "Timeout" wrapping
			// "Socket closed" gives "Timeout Socket closed".
			while(e.InnerException != null)
			{
				e = e.InnerException;
				distributionFault.Description += " " + e.Message;
			}

			var faultReason = new FaultReason(
				"Error on remote task execution");

			// The reason text is always the same, so clients get the chained messages only from
			// the typed fault detail.
			return new FaultException<TaskDistributionFault>(distributionFault,
															 faultReason);
		}
	}
}
