/*
 * Settles one drive letter clash during import by moving either the current mapping or the
 * imported one to a free letter. Choice follows the radio buttons, and SelectedNewLetter reads
 * only the letter box beside the chosen option.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DorviTia.Models;

namespace DorviTia
{
    public partial class ImportConflictWindow : Window
    {
        public ImportConflictChoice Choice =>
            MoveExistingRadio.IsChecked == true ? ImportConflictChoice.MoveExisting : ImportConflictChoice.MoveImported;

        public string SelectedNewLetter
        {
            get
            {
                var selected = Choice == ImportConflictChoice.MoveExisting
                    ? MoveExistingLetterBox.SelectedItem
                    : MoveImportedLetterBox.SelectedItem;
                // Gives an empty string instead of null when nothing is selected, so Apply_Click
                // needs only one test.
                return selected?.ToString() ?? string.Empty;
            }
        }

        public ImportConflictWindow(MappedDrive existing, DriveImportEntry imported, IEnumerable<string> availableLetters)
        {
            InitializeComponent();
            ExistingText.Text = "Currently mapped: " + existing.DriveLetter + "  →  " + existing.RemotePath;
            ImportedText.Text = "CSV mapping: " + imported.DriveLetter + "  →  " + imported.RemotePath;

            var letters = availableLetters.ToList();
            MoveExistingLetterBox.ItemsSource = letters;
            MoveImportedLetterBox.ItemsSource = letters;
            // Both boxes share one list and start on its first entry. With no free letters both
            // stay unselected, and Apply_Click then shows a warning.
            MoveExistingLetterBox.SelectedIndex = letters.Count > 0 ? 0 : -1;
            MoveImportedLetterBox.SelectedIndex = letters.Count > 0 ? 0 : -1;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SelectedNewLetter))
            {
                MessageBox.Show(this, "No unused drive letter is available.", "Cannot resolve conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
