namespace SmartBrowse.UI.ViewModels.Publish;

/// <summary>
/// Stages advance in declared order, from choosing a source to finished.
/// </summary>
public enum PublishStage { PickSource, Form, Sending, Done }  // PickSource: no file/folder chosen yet (ftr-0303)
/// <summary>
/// Rows move from Waiting to Sending, then end as Sent or Failed.
/// </summary>
public enum UploadRowState { Waiting, Sending, Sent, Failed }     // per-file status in the uploading popup (ftr-0303)
