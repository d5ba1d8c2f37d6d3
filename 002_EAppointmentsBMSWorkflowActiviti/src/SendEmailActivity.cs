/*
 * Declares a workflow sequence activity that adds no child activities; its constructor only
 * assigns the activity name via InitializeComponent.
 */
using System.Workflow.Activities;
using System.Workflow.ComponentModel;

namespace EAppointments.BMS.Workflow.Activities
{
    public class SendEmailActivity : SequenceActivity
    {
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendEmailActivity";
        }

        #region Constructors

        public SendEmailActivity()
        {
            InitializeComponent();
        }
        #endregion
	}
}
