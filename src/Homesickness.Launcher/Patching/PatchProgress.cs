/*
 * Snapshot of update progress: phase, bytes and files done against totals, and the current item.
 */
namespace Homesickness.Launcher.Patching
{
    // Состояние прогресса обновления.
    internal sealed class PatchProgress
    {
        public string Phase;
        public long Done;
        public long Total;
        public int FilesDone;
        public int FilesTotal;
        public string Current;
    }
}
