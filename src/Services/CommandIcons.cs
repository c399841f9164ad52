/*
 * Maps command keys to PNG icons embedded in the assembly, loading each one at most once for each
 * size and caching it. The application icon is loaded lazily the same way. Several commands share
 * one asset, such as the find commands or cancel and cancelExport. The component owns every cached
 * image and disposes them all with itself.
 */
using System.ComponentModel;
using System.Drawing;
namespace RedshiftSQLab.Services
{
    sealed class CommandIcons : Component
    {
        private static readonly Dictionary<string, string> Names = new()
        {
            ["new"] = "new", ["open"] = "open", ["save"] = "save", ["saveAs"] = "save_as",
            ["close"] = "close_tab", ["closeAll"] = "close_all", ["exit"] = "exit",
            ["exportCsv"] = "csv", ["exportExcel"] = "excel", ["cancelExport"] = "stop",
            ["undo"] = "edit_undo", ["redo"] = "edit_redo", ["cut"] = "edit_cut", ["copy"] = "edit_copy",
            ["paste"] = "edit_paste", ["delete"] = "delete", ["find"] = "find", ["findNext"] = "find",
            ["findPrevious"] = "find", ["replace"] = "replace",
            ["upper"] = "upper", ["lower"] = "lower", ["format"] = "sql_format",
            ["selectAll"] = "check", ["complete"] = "check",
            ["execute"] = "play", ["cancel"] = "stop",
            ["connect"] = "connect", ["disconnect"] = "disconnect", ["history"] = "history", ["s3"] = "s3",
            ["import"] = "csv_load",
            ["homepage"] = "web", ["version"] = "info"
        };

        private readonly Dictionary<string, Image> images = new();
        private Icon? applicationIcon;
        internal Image? Get(string command, int size)
        {
            // An unknown command returns null, while a known command whose resource is missing
            // throws.
            if (!Names.TryGetValue(command, out var asset)) { return null; }
            var resourceName = $"RedshiftSQLab.Icons.{size}.{asset}.png";
            // The cache key holds both size and asset, so Get("findNext", 16) and Get("find", 16)
            // return the same Bitmap, while size 32 loads its own.
            if (images.TryGetValue(resourceName, out var cached)) { return cached; }
            using var stream = typeof(CommandIcons).Assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException("アイコンリソースが見つかりません：" + resourceName);
            using var loaded = Image.FromStream(stream);
            // Image.FromStream needs its stream for the image's whole lifetime, so a Bitmap copy
            // is kept and the stream-backed image is disposed.
            var copy = new Bitmap(loaded); images.Add(resourceName, copy); return copy;
        }

        internal Icon? ApplicationIcon
        {
            get
            {
                if (applicationIcon is not null) { return applicationIcon; }
                using var stream = typeof(CommandIcons).Assembly
                    .GetManifestResourceStream("RedshiftSQLab.Icons.Application.ico")
                    ?? throw new InvalidOperationException("アプリケーションアイコンが見つかりません。");
                // The stream-backed icon is cloned so the cached instance outlives the stream.
                using var loaded = new Icon(stream); return applicationIcon = (Icon?)loaded.Clone();
            }
        }

        /// <summary>
        /// Callers receive cached instances, so they must not dispose them, and they become
        /// unusable once this component is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var image in images.Values) { image.Dispose(); }
                images.Clear();
                applicationIcon?.Dispose();
                applicationIcon = null;
            }
            base.Dispose(disposing);
        }
    }

}
