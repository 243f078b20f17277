/*
 * Coordinates the lifecycle of one method document for a view: creating, opening, loading, saving,
 * confirming before discarding changes, and checking whether it can be printed. It builds three
 * managers and wires them to each other. The caller assigns the public settings, then Initialize
 * pushes them into the virtual instrument and editor managers before initializing each. FileName
 * is the shared state: empty means the method has no file yet, which makes Save ask for a name and
 * audit it as 'New'. Exceptions are caught, logged and reported as false, while user-facing
 * refusals show a message box.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Brimerel.TriPlusII.Utilities;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Common;
using Brimerel.TriPlusII.Views;
using Brimerel.TriPlusII.Services;

namespace Brimerel.TriPlusII.Managers
{
    public class MethodViewManager
    {
        #region Properties
        /// <summary>
        /// Initialize hands this same instance to both VirtualInstrumentManager and
        /// MethodEditorManager.
        /// </summary>
        public AppEnvironment AppEnvironment = new AppEnvironment();
        public MethodExecutionManager ExecutionManager;
        public MethodEditorManager MethodEditorManager;
        public VirtualInstrumentManager VirtualInstrumentManager;
        /// <summary>
        /// Save, QuerySave and Print read TriPlusType from it for message box captions, so a null
        /// value there ends in a logged exception.
        /// </summary>
        public TriPlusIIConfigurationData ConfigurationData;
        public bool IsDirectAccessServer = true;
        public bool IsUseNetService = true;
        public ITriPlusIIVirtualInstrument VirInstService;
        public string ServerName = "localhost";
        /// <summary>
        /// Save sets it after a successful save and Load sets it; New and a failed load clear it
        /// back to empty.
        /// </summary>
        public string FileName = "";
        #endregion

        /// <summary>
        /// Lets SubscribeEvent and UnsubscribeEvent log only once per change of state, however
        /// often they are called.
        /// </summary>
        private bool isSubscribed;

        #region Initialization
        public MethodViewManager()
        {
            ExecutionManager = new MethodExecutionManager();
            this.MethodEditorManager = new MethodEditorManager();
            this.VirtualInstrumentManager = new VirtualInstrumentManager();

            // All three managers share the single VirtualInstrumentManager created above.
            ExecutionManager.methodEditorManager = this.MethodEditorManager;
            ExecutionManager.VirtualInstrumentManager = this.VirtualInstrumentManager;
            this.MethodEditorManager.VirtualInstrumentManager = this.VirtualInstrumentManager;
        }
        ~MethodViewManager()
        {
            // Does nothing when the view was never subscribed or has already unsubscribed.
            UnsubscribeEvent();
        }
        /// <summary>
        /// Must run after the public settings are assigned, because it is the only place they are
        /// copied into the sub-managers.
        /// </summary>
        public void Initialize()
        {
            VirtualInstrumentManager.AppEnvironment = AppEnvironment;
            VirtualInstrumentManager.IsDirectAccessServer = IsDirectAccessServer;
            VirtualInstrumentManager.VirInstService = VirInstService;
            VirtualInstrumentManager.IsUseNetService = IsUseNetService;
            VirtualInstrumentManager.ServerName = ServerName;
            VirtualInstrumentManager.Initialize();

            this.MethodEditorManager.AppEnvironment = AppEnvironment;
            this.MethodEditorManager.ConfigurationData = ConfigurationData;
            this.MethodEditorManager.Initialize();

            // Runs after the two managers it references have been initialized.
            ExecutionManager.Intialize();

            SubscribeEvent();
        }
        #endregion Initialization

        #region Methods

        /// <summary>
        /// A true showDialog acts as 'Save As'. An empty FileName also forces the dialog, so a
        /// plain save of a new method still asks for a name.
        /// </summary>
        public bool Save(bool showDialog)
        {
            try
            {
                // Returns without any message when the editor refuses to save.
                if (!this.MethodEditorManager.CanBeSaved())
                    return false;
                if (this.MethodEditorManager.AuditTrailID == eAuditTrailID.Invalid)
                {
                    MessageBox.Show(ResourceUtility.GetString("Manager_UnableToSave"), GenericUtilities.GetDeviceName(this.ConfigurationData.TriPlusType), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                // Starts from the current name. FileName itself changes only after
                // SaveWithAuditTrail succeeds, so a cancelled or failed save keeps the old name.
                string fileName = this.FileName;
                if (showDialog || string.IsNullOrEmpty(this.FileName))
                {
                    using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                    {
                        saveFileDialog.Filter = "Autosampler Method files (*.asm)|*.asm|All files|*.*||";
                        saveFileDialog.FilterIndex = 1;
                        saveFileDialog.RestoreDirectory = true;
                        saveFileDialog.AddExtension = true;
                        saveFileDialog.CreatePrompt = true;
                        saveFileDialog.DefaultExt = "asm";
                        saveFileDialog.OverwritePrompt = true;
                        saveFileDialog.FileName = this.FileName;

                        if (saveFileDialog.ShowDialog() == DialogResult.OK)
                            fileName = saveFileDialog.FileName;
                        else
                            return false;
                    }
                }
                //audit trail
                string auditTrailMessage = "";
                // For a plain save of an existing file, the message and note both stay empty
                // strings.
                string auditTrailNote = "";
                if (showDialog || string.IsNullOrEmpty(FileName))
                {
                    // FileName still holds the pre-save name here. For example, "" gives the 'New'
                    // entry, and "a.asm" with showDialog gives a 'Save As' note that names a.asm.
                    if (string.IsNullOrEmpty(FileName))
                    {
                        auditTrailMessage = "'New' command";
                        auditTrailNote = "New method created";
                    }
                    else
                    {
                        auditTrailMessage = "'Save As' command";
                        auditTrailNote = "Save as from file name: '" + FileName + "'";
                    }
                }
                // An empty string is passed as the third argument.
                if (this.MethodEditorManager.SaveWithAuditTrail(fileName, auditTrailMessage, "", auditTrailNote))
                {
                    this.FileName = fileName;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
            // Reached when SaveWithAuditTrail reports failure.
            return false;
        }

        /// <summary>
        /// Does not call QuerySave, so unsaved changes are discarded unless the caller prompted
        /// first.
        /// </summary>
        public bool New()
        {
            try
            {
                this.FileName = "";
                MethodEditorManager.New();
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the current method may be replaced: it is unmodified, the user
        /// answered No, or the user answered Yes and the save succeeded. It returns false whenever
        /// CanBeSaved fails, even for an unmodified method.
        /// </summary>
        public bool QuerySave()
        {
            try
            {
                if (!this.MethodEditorManager.CanBeSaved())
                    return false;

                if (this.MethodEditorManager.IsModified())
                {
                    DialogResult dialogResult = MessageBox.Show(ResourceUtility.GetString("Manager_ConfirmSave"), GenericUtilities.GetDeviceName(this.ConfigurationData.TriPlusType), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (dialogResult == DialogResult.Yes)
                    {
                        // With an empty FileName, this still opens the save dialog.
                        if (!this.Save(false))
                            return false;
                    }
                    else if (dialogResult == DialogResult.Cancel)
                        return false;
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
            return true;

        }

        /// <summary>
        /// Sets FileName before the load, so MethodEditorManager.Load receives the new name through
        /// the field.
        /// </summary>
        public bool Load(string fileName, bool isLoadTemplate, bool IsStandardTemplateOnly)
        {
            try
            {
                this.FileName = fileName;
                // Loading failure clears FileName, so the next Save(false) opens the dialog and is
                // audited as a 'New' command. A failure or a logged exception returns false.
                if (!this.MethodEditorManager.Load(this.FileName, isLoadTemplate, IsStandardTemplateOnly))
                {
                    this.FileName = "";
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null or empty fileName selects interactive mode: a template picker or a file dialog,
        /// depending on isLoadTemplate.
        /// </summary>
        public bool Open(string fileName, bool isLoadTemplate, bool IsStandardTemplateOnly)
        {
            try
            {
                // When QuerySave returns false (cancelled, failed save, or method not savable),
                // nothing is loaded, the current method stays open and false is returned.
                if (!this.QuerySave())
                    return false;

                if (string.IsNullOrEmpty(fileName))
                {
                    if (isLoadTemplate)
                    {
                        // Returns the template result directly, leaving FileName unchanged.
                        return this.MethodEditorManager.LoadMethodTemplate(true, IsStandardTemplateOnly);
                    }
                    else
                    {
                        OpenFileDialog openFileDialog = new OpenFileDialog();
                        openFileDialog.Filter = "Autosampler Method files (*.asm)|*.asm|All files|*.*||";
                        openFileDialog.FilterIndex = 1;
                        openFileDialog.RestoreDirectory = true;
                        openFileDialog.AddExtension = true;
                        openFileDialog.DefaultExt = "asm";
                        openFileDialog.FileName = "";
                        // Cancelling the dialog returns false with the current method still
                        // loaded.
                        if (openFileDialog.ShowDialog() == DialogResult.OK)
                            fileName = openFileDialog.FileName;
                        else
                            return false;
                    }
                }
                // A named file goes through Load with isLoadTemplate passed as false, whatever the
                // caller passed.
                return this.Load(fileName, false, IsStandardTemplateOnly);
                
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
        }

        public void Print()
        {
            try
            {
                // Shows a message only when the editor reports that it cannot print.
                if (!this.MethodEditorManager.CanBePrinted())
                {
                    MessageBox.Show(ResourceUtility.GetString("Manager_CannotPrintDocument"), GenericUtilities.GetDeviceName(this.ConfigurationData.TriPlusType), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }
        #endregion Methods
        #region Events
        /// <summary>
        /// Subscribes to certain events within a given instrument
        /// </summary>
        public void SubscribeEvent()
        {
            // Records the instrument and view IDs in the log, then marks the view as subscribed.
            if (isSubscribed == false)
            {

                LogUtility.LogMessage("MethodViewManager:SubscribeEvent" + " - InstID:"
                    + AppEnvironment.InstID
                    + " ViewID:" + AppEnvironment.ViewID);

                isSubscribed = true;
            }
        }

        /// <summary>
        /// Unsubscribes events that need to stop being listened to
        /// </summary>
        public void UnsubscribeEvent()
        {
            // Logs and clears the flag only if SubscribeEvent ran before.
            if (isSubscribed == true)
            {
                LogUtility.LogMessage("MethodViewManager:UnsubscribeEvent" + " - InstID:"
                    + AppEnvironment.InstID
                    + " ViewID:" + AppEnvironment.ViewID);

                isSubscribed = false;
            }
        }
        #endregion
    }
}
