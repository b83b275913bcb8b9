using System;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The controls the older duplicate recycling step (run, in MainForm.SoftwareDriverPages)
    /// works on.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        private sealed partial class duplicateRecycling
        {
            public MainForm owner;
            public ListView results;
            public Button recycle;
            public Label duplicateStatus;
            public Action updateRecycleAction;
        }
    }
}
