/*
 * Groups the Driver Center page's controls, flags and delegates in one object whose public fields
 * the page builder and its handlers read and write, so they share state without passing it around.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The controls and state of the older Driver Center page, whose handlers are in
    /// MainForm.DriverCenterHandlers.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        private sealed partial class DriverCenterPage
        {
            public MainForm owner;
            public Panel page;
            public CardPanel summary;
            public Label signedMetric;
            public Label classMetric;
            public Label manufacturerMetric;
            public Label missingMetric;
            public Panel sourceDivider;
            public Label sourceCaption;
            public Label source;
            public Button vendorSources;
            public bool vendorSourcesEnabled;
            public Button scan;
            public Panel progressTrack;
            public Timer progressTimer;
            public int progressPosition;
            public DataGridView grid;
            public Label emptyState;
            public Label status;
            public Button review;
            public bool installing;
            public Action refreshInstall;
            /// <summary>
            /// Takes the driver update list first and the device state list second.
            /// </summary>
            public Action<List<DriverUpdateInfo>, List<DeviceDriverState>> renderDriverResults;
            /// <summary>
            /// Returns a Task, so callers can await the install before re-enabling controls.
            /// </summary>
            public Func<Task> installSelected;
        }
    }
}
