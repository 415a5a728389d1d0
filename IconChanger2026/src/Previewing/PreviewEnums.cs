using System.Windows;
using System.Windows.Threading;

namespace IconChanger2026.Previewing
{
    internal enum PreviewSourceChoice
    {
        /// <summary>
        /// First member, so a default or unset value means None (cancelled).
        /// </summary>
        None,
        Current,
        Draft
    }

    internal enum PreviewGroup
    {
        FileTypes,
        Apps,
        Folders,
        System
    }
}
