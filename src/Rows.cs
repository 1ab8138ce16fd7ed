/*
 * Holds the seven row types the window's ListViews show. Each bound property must keep the exact
 * name used in the Xaml binding paths, because WPF does not throw on a misspelled path; the column
 * just stays empty. Properties no column binds to, such as UpdateID, Key, Bytes, Kind, RawPath,
 * Enabled and AltIds, carry data for the jobs behind the rows.
 */
namespace Deckhand
{
    // Row classes the window's lists bind to. The code changes rows in place and refreshes the
    // lists itself, so they are plain properties.
    public class DriverRow
    {
        public string Device { get; set; }
        public string Cls { get; set; }
        public string Maker { get; set; }
        public string Version { get; set; }
        public string DateStr { get; set; }
        public string Age { get; set; }
        /// <summary>
        /// Bound to the cell's Foreground, so it must be text WPF's brush converter accepts, such
        /// as "#2B8A3E" or a color name.
        /// </summary>
        public string AgeColor { get; set; }
    }

    public class UpdateRow
    {
        public bool Checked { get; set; }
        public string Title { get; set; }
        public string UpdateID { get; set; }
        public string Maker { get; set; }
        public string DateStr { get; set; }
        public string Size { get; set; }
    }

    public class AppRow
    {
        public bool Checked { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public string Current { get; set; }
        public string Available { get; set; }
        public string Source { get; set; }
    }

    public class CleanRow
    {
        public bool Checked { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        /// <summary>
        /// Not bound; the Size column shows only SizeStr, so changing Bytes alone leaves the shown
        /// size as it was.
        /// </summary>
        public long Bytes { get; set; }
        public string SizeStr { get; set; }
        public string Count { get; set; }
    }

    public class StartRow
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string Source { get; set; }
        public string Kind { get; set; }
        public string RawPath { get; set; }
        public bool Enabled { get; set; }
        public string State { get; set; }
        /// <summary>
        /// Like AgeColor, a brush string for the State cell's Foreground.
        /// </summary>
        public string StateColor { get; set; }
    }

    public class PackRow
    {
        public bool Checked { get; set; }
        public string Cat { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public string AltIds { get; set; }
        public string Desc { get; set; }
        public string State { get; set; }
        public string StateColor { get; set; }
    }

    public class ToolRow
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public string Cmd { get; set; }
    }
}
