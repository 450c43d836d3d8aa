// Plain stand-in for the host framework's motion setup dialog: shows each axis's latest status
// word, one line per axis, as the device's poll thread reports it.
using System;
using System.Windows.Forms;
using DRAVALIN.CommonUtility;

namespace DRAVALIN.Device
{
    public class MotionSetupForm : Form, iSetupForm
    {
        private readonly Label m_StatusLabel = new Label { Dock = DockStyle.Fill };
        private MotionDevice m_Device;
        private string[] m_Lines;

        public MotionSetupForm()
        {
            Text = "Motion setup";
            Controls.Add(m_StatusLabel);
        }

        /// <summary>Binds the form to the device and attaches the status handler.</summary>
        public void SetMotionStage(MotionDevice device)
        {
            m_Device = device;
            m_Lines = new string[device.AxisNum];
            lock (device)
                device.m_DelegateOnGetAxisStatus += OnGetAxisStatus;
        }

        // Runs on the device's poll thread, so the label is updated on the UI thread.
        private void OnGetAxisStatus(int axis, ushort status)
        {
            if (IsDisposed || !IsHandleCreated || axis >= m_Lines.Length)
                return;
            try
            {
                BeginInvoke((Action)(() =>
                {
                    m_Lines[axis] = string.Format("Axis {0}: 0x{1:X4}", axis, status);
                    m_StatusLabel.Text = string.Join(Environment.NewLine, m_Lines);
                }));
            }
            catch (InvalidOperationException) { } // the handle went away meanwhile
        }

        protected override void Dispose(bool disposing)
        {
            // The poll thread holds the device's lock while it calls the handler.
            if (m_Device != null)
                lock (m_Device)
                    m_Device.m_DelegateOnGetAxisStatus -= OnGetAxisStatus;
            m_Device = null;
            base.Dispose(disposing);
        }
    }
}
