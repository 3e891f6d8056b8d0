/*
 * Small binding types for filter chips and attachments. LotFilterChip raises change notification
 * for IsActive through the base Set. LevelChip and RefusalAttachmentInfo only hold values.
 * PendingAttachment fixes its path, name, size and size label at construction, and raises
 * PropertyChanged only when IsUploaded actually changes.
 */
using System.Windows.Input;
using SynthesisCockpit.Helpers;
using ViewModelBase = Lordador.UI.Helpers.ViewModelBase;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>Chip de filtre par lot.</summary>
    public sealed class LotFilterChip : ViewModelBase
    {
        public string Code { get; set; }
        public string ColorHex { get; set; }
        private bool _isActive;
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    }

    /// <summary>Chip de filtre par niveau. IsAll = vrai pour le chip "Tous".</summary>
    public class LevelChip
    {
        public string Name { get; set; }
        public bool IsAll { get; set; }
        public double? Elevation { get; set; }
    }

    public sealed class RefusalAttachmentInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public long SizeBytes { get; set; }
    }

    public sealed class PendingAttachment : System.ComponentModel.INotifyPropertyChanged
    {
        public string FilePath { get; }
        public string Name { get; }
        public long SizeBytes { get; }
        public string Key { get; set; }
        private bool _isUploaded;
        public string SizeLabel { get; }
        /// <summary>Coche du panneau : upload réussi, ou pièce déjà stockée côté dernier envoi de la même demande (reprise).</summary>
        public bool IsUploaded { get => _isUploaded; set { if (_isUploaded == value) return; _isUploaded = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsUploaded))); } }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public PendingAttachment(string filePath, string name, long sizeBytes)
        {
            FilePath = filePath;
            Name = name;
            SizeBytes = sizeBytes;
            // The label is computed once, using 1024-based thresholds, with one decimal in the
            // current culture: 1536 bytes gives 1.5 KB. Just under a threshold can round up, so
            // 1048575 bytes shows 1024.0 KB.
            SizeLabel = sizeBytes >= 1048576
                ? (sizeBytes / 1048576.0).ToString("0.0") + " MB"
                : sizeBytes >= 1024
                    ? (sizeBytes / 1024.0).ToString("0.0") + " KB"
                    : sizeBytes + " B";
        }
    }
}
