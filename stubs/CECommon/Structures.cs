// Stand-in for the host program's CECommon library: the state of one document process.
using System;
using System.Collections.Generic;
using CECommon.Interfaces;

namespace CECommon.Structures
{
    public class ProgressMessage
    {
        public ProgressMessage(string message, int processId)
        {
            Message = message;
            ProcessId = processId;
        }

        public string Message { get; }
        public int ProcessId { get; }
    }

    public enum ActivityTypes
    {
        Other,
        DocumentRecognition,
        Routing
    }

    [Serializable]
    public class DocumentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class ExportDocument
    {
        public List<Media> Media { get; } = new List<Media>();
    }

    public class Media
    {
        public List<OcrResult> OcrResults { get; } = new List<OcrResult>();
    }

    public class OcrResult
    {
        public Guid ProfileId { get; set; }
    }

    public class DocumentProcess : IDocumentProcess
    {
        public IWorkflow ISelectedWorkflow { get; set; }
        public IWorkflow StoredSelectedWorkflow { get; set; }
        public List<Guid> IncludedWorkflowIds { get; } = new List<Guid>();
        public Guid NextActivityId { get; set; }
        public List<ExportDocument> AllExportDocumentsAll { get; } = new List<ExportDocument>();
        public List<DocumentType> CurrentDocumentTypes { get; } = new List<DocumentType>();
    }
}
