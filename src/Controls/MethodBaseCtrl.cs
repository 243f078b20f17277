using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Controls
{
    /// <summary>
    /// A page of the method editor, or the main control of a dialog: it shows a method's values
    /// (SetData), writes them back (GetData), checks them and tells whether they differ from the
    /// saved method.
    /// </summary>
    public class MethodBaseCtrl : UserControl
    {
        /// <summary>
        /// The environment of the method last shown; it names the events this control raises.
        /// </summary>
        protected AppEnvironment Environment = new AppEnvironment();

        /// <summary>
        /// The configuration of the method last shown; it names the device in messages.
        /// </summary>
        protected TriPlusIIConfigurationData Configuration = new TriPlusIIConfigurationData();

        public virtual bool IsModified(TriPlusIIMethodData savedData)
        {
            return false;
        }

        public virtual bool ValidateUI(bool isOverride, ref string errMsg)
        {
            return true;
        }

        public virtual bool ValidateData(bool isOverride, ref string errMsg)
        {
            return true;
        }

        public virtual void GetData(ref TriPlusIIMethodData data)
        {
        }

        public virtual void SetData(TriPlusIIMethodData data)
        {
            if (data.AppEnvironment != null)
            {
                Environment = data.AppEnvironment;
            }
            if (data.Configuration != null)
            {
                Configuration = data.Configuration;
            }
        }

        /// <summary>
        /// Refuses a value: the user is told why, in a message titled with the device name, and
        /// errMsg gets the same text.
        /// </summary>
        protected bool Refuse(string message, ref string errMsg)
        {
            errMsg = message;
            MessageBox.Show(message, GenericUtilities.GetDeviceName(Configuration.TriPlusType), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Raises the method editor's event "EVENT_METHOD_EDITOR_" + name for this instrument and
        /// view.
        /// </summary>
        protected void RaiseEditorEvent(eEventType type, string name, object data)
        {
            EventUtility.RaiseEvent(type, "EVENT_METHOD_EDITOR_" + name + Environment.InstID.ToString() + Environment.ViewID.ToString(), this, data);
        }
    }
}
