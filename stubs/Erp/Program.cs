// Stand-in for the ERP program that the updater closes, updates and starts again:
// it opens an empty window titled as the ERP and stays open until closed.
using System;
using System.Windows.Forms;

namespace Erp
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new Form { Text = "Quantum ERP" });
        }
    }
}
