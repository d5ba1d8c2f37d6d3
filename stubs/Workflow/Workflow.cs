// Stand-in for Windows Workflow Foundation (System.Workflow.*), which is not on .NET 10: only what
// the activities of 002_EAppointmentsBMSWorkflowActiviti use. It runs no workflow.
namespace System.Workflow.ComponentModel
{
	public class Activity
	{
		public string Name { get; set; }
	}

	public class CompositeActivity : Activity
	{
	}
}

namespace System.Workflow.Activities
{
	public class SequenceActivity : System.Workflow.ComponentModel.CompositeActivity
	{
	}
}
