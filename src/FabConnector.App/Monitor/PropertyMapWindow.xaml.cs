using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FabConnector.SolidWorks;

namespace FabConnector.App
{
    /// <summary>
    /// The SolidWorks property mapping: one row per field, with what a read takes when nothing is
    /// mapped and a choice among the property names found in the open document. Saved on this
    /// machine, where every SolidWorks read takes it.
    /// </summary>
    public partial class PropertyMapWindow : Window
    {
        /// <summary>
        /// A row left on this is dropped when saving, so that field is stored as unmapped.
        /// </summary>
        private const string None = "(none)";

        public sealed class Row
        {
            public string Field { get; set; }
            public string Automatic { get; set; }
            public List<string> Names { get; set; }
            public string Chosen { get; set; }
        }

        public PropertyMapWindow(ProbeResult probe)
        {
            InitializeComponent();
            var saved = PropertyMap.Load();
            // "(none)" goes first so it heads every list; the document's names follow in the order
            // the probe gave them.
            var names = new[] { None }.Concat(probe.PropertyNames).ToList();
            Rows.ItemsSource = PropertyFields.All.Select(f => new Row
            {
                Field = f.Key,
                Automatic = probe.PropertyPicks.TryGetValue(f.Key, out var pick) ? pick : "",
                // A saved name this document doesn't have is still offered, so saving keeps it.
                Names = names.Union(new[] { saved[f.Key] }.Where(n => n.Length > 0)).ToList(),
                Chosen = saved[f.Key].Length > 0 ? saved[f.Key] : None,
            }).ToList();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // ItemsSource is the List<Row> built in the constructor. Only rows with a real name
            // chosen are saved, keyed by field.
            PropertyMap.Save(((List<Row>)Rows.ItemsSource).Where(r => r.Chosen != None).ToDictionary(r => r.Field, r => r.Chosen));
            // Setting this closes the window and tells the caller the map was saved.
            DialogResult = true;
        }
    }
}
