// Stand-in for Revit's API (RevitAPI.dll): Autodesk.Revit.ApplicationServices, the document events
// (Autodesk.Revit.DB.Events), Autodesk.Revit.Attributes and Autodesk.Revit.Exceptions. The events
// are raised by the stand-in itself (commits, opens, closes) or by the start program and tests
// through the Raise* methods. Not Autodesk's code.
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The languages the suite's localisation tells apart.</summary>
    public enum LanguageType { English_USA = 0, French = 3 }

    /// <summary>The running program, as the add-ins see it from a command or an external event.</summary>
    public partial class Application
    {
        private readonly List<Document> _documents = new();

        /// <summary>Stand-in: the one running program (set when it is created).</summary>
        public static Application Current { get; set; }
        public Application() { Current = this; }

        public string VersionNumber { get; set; } = "2027";
        public string VersionName { get; set; } = "Autodesk Revit 2027";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public string Username { get; set; } = Environment.UserName;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;

        internal void RegisterDocument(Document doc) { if (!_documents.Contains(doc)) _documents.Add(doc); }

        /// <summary>Stand-in: opens a document (the file must exist) and tells DocumentOpened listeners.</summary>
        public Document OpenDocumentFile(string path)
        {
            if (!File.Exists(path)) throw new Exceptions.FileNotFoundException("File not found: " + path);
            return OpenDocument(new Document(System.IO.Path.GetFileNameWithoutExtension(path), path, this)
            { IsFamilyDocument = path.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) });
        }
        public Document OpenDocumentFile(ModelPath path, OpenOptions options) =>
            OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));

        /// <summary>Stand-in: registers an in-memory document as open and raises DocumentOpened.</summary>
        public Document OpenDocument(Document doc)
        {
            RegisterDocument(doc);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc));
            return doc;
        }

        public Document NewProjectDocument(string templateFileName) => RegisterNew(new Document("Project" + (_documents.Count + 1), "", this));
        private Document RegisterNew(Document d) { RegisterDocument(d); return d; }

        internal void CloseDocument(Document doc)
        {
            if (!_documents.Remove(doc)) return;
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        }

        /// <summary>Writes the family's part-atom XML (title, category, version) next to the caller's path.</summary>
        public void ExtractPartAtomFromFamilyFile(string familyFilePath, string xmlFilePath)
        {
            if (!File.Exists(familyFilePath)) throw new Exceptions.FileNotFoundException("File not found: " + familyFilePath);
            var info = BasicFileInfo.Extract(familyFilePath);
            var title = System.Security.SecurityElement.Escape(System.IO.Path.GetFileNameWithoutExtension(familyFilePath));
            File.WriteAllText(xmlFilePath,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<entry xmlns=\"http://www.w3.org/2005/Atom\" xmlns:A=\"urn:schemas-autodesk-com:partatom\">\n" +
                $"  <title>{title}</title>\n  <A:design-file><A:product>Revit</A:product><A:product-version>{info.Format}</A:product-version></A:design-file>\n</entry>\n");
        }

        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
        public void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
        /// <summary>Stand-in: a synchronise with central; returns false when a listener cancelled it.</summary>
        public bool SynchronizeWithCentral(Document doc, string comment = "")
        {
            var before = new DocumentSynchronizingWithCentralEventArgs();
            DocumentSynchronizingWithCentral?.Invoke(this, before);
            if (before.IsCancelled()) return false;
            DocumentSynchronizedWithCentral?.Invoke(this, new DocumentSynchronizedWithCentralEventArgs(doc));
            return true;
        }
    }

    /// <summary>The program as an add-in sees it during OnStartup: its events are the Application's.</summary>
    public partial class ControlledApplication
    {
        public ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber => Application.VersionNumber;
        public string VersionName => Application.VersionName;
        public LanguageType Language => Application.Language;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized
        { add => Application.ApplicationInitialized += value; remove => Application.ApplicationInitialized -= value; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        { add => Application.DocumentChanged += value; remove => Application.DocumentChanged -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        { add => Application.DocumentOpened += value; remove => Application.DocumentOpened -= value; }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed
        { add => Application.DocumentClosed += value; remove => Application.DocumentClosed -= value; }
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral
        { add => Application.DocumentSynchronizingWithCentral += value; remove => Application.DocumentSynchronizingWithCentral -= value; }
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral
        { add => Application.DocumentSynchronizedWithCentral += value; remove => Application.DocumentSynchronizedWithCentral -= value; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class RevitAPIEventArgs : EventArgs
    {
        public bool Cancellable { get; protected set; }
        private bool _cancelled;
        public void Cancel() { if (!Cancellable) throw new Exceptions.InvalidOperationException("The event is not cancellable."); _cancelled = true; }
        public bool IsCancelled() => _cancelled;
    }

    public partial class ApplicationInitializedEventArgs : RevitAPIEventArgs { }

    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document _doc;
        private readonly ICollection<ElementId> _added, _modified, _deleted;
        public DocumentChangedEventArgs(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        { _doc = doc; _added = added; _modified = modified; _deleted = deleted; }
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }

    public partial class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        public DocumentOpenedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public partial class DocumentClosedEventArgs : RevitAPIEventArgs { }

    public partial class DocumentSynchronizingWithCentralEventArgs : RevitAPIEventArgs
    {
        public DocumentSynchronizingWithCentralEventArgs() { Cancellable = true; }
    }

    public partial class DocumentSynchronizedWithCentralEventArgs : RevitAPIEventArgs
    {
        public DocumentSynchronizedWithCentralEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }
    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public partial class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string message) : base(message) { }
    }

    public partial class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public partial class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    public partial class FileNotFoundException : ApplicationException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    public partial class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
