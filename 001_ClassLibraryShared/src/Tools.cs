using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace GalmevanLibrary
{
    /// <summary>
    /// The maker's helper library: the members this program calls, written portably.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Bytes of memory the program can still take: available RAM plus free swap where the
        /// system reports them (/proc/meminfo), otherwise the free address space of the process.
        /// </summary>
        public static ulong GetAvailableVirtualMemory()
        {
            const string meminfo = "/proc/meminfo";
            if (File.Exists(meminfo))
            {
                ulong kB = 0;
                foreach (string line in File.ReadAllLines(meminfo))
                {
                    string[] parts = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && (parts[0] == "MemAvailable" || parts[0] == "SwapFree"))
                        kB += ulong.Parse(parts[1]);
                }
                return kB * 1024;
            }
            ulong addressSpace = Environment.Is64BitProcess ? 1UL << 47 : 1UL << 31;
            return addressSpace - (ulong)Process.GetCurrentProcess().VirtualMemorySize64;
        }

        private static readonly ConditionalWeakTable<TreeNode, object> nodesWithoutCheckBox = new ConditionalWeakTable<TreeNode, object>();
        private static readonly ConditionalWeakTable<TreeView, object> treesWatched = new ConditionalWeakTable<TreeView, object>();

        /// <summary>
        /// Takes the check box of a node out of the user's hands: clicks no longer change it.
        /// </summary>
        public static void HideCheckBox(TreeView tree, TreeNode node)
        {
            nodesWithoutCheckBox.GetValue(node, n => tree);
            if (treesWatched.TryGetValue(tree, out _))
                return;
            treesWatched.Add(tree, tree);
            tree.BeforeCheck += (sender, e) => e.Cancel = e.Action != TreeViewAction.Unknown && nodesWithoutCheckBox.TryGetValue(e.Node, out _);
        }
    }
}
