/*
 * Declares a workflow sequence activity that adds no child activities; its constructor only sets
 * the activity name through InitializeComponent.
 */
using System.Workflow.Activities;
using System.Workflow.ComponentModel;

namespace EAppointments.BMS.Workflow.Activities
{
    public class GenerateReminderActivity : SequenceActivity
    {
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "GenerateReminderActivity";
        }

        #region Constructors

        public GenerateReminderActivity()
        {
            InitializeComponent();
        }

        #endregion
	}
}
