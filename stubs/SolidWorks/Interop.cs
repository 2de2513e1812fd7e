// Stand-in for the SOLIDWORKS API interop assemblies (SolidWorks.Interop.sldworks and
// SolidWorks.Interop.swconst): exactly the types, members and values that SolidWorksBridge's FeatureReplay.cs
// and SketchEditing.cs use, written from those callers. The stand-in application behind them is in
// Application.cs. Enum values that the callers compare with literals (document types 1 and 2, no
// feature error 0) keep those values; the others are this stand-in's own.
using System;

namespace SolidWorks.Interop.sldworks {
  public interface ISldWorks {
    object ActiveDoc { get; }
    bool Visible { set; }
    object GetDocuments();
    string GetCurrentWorkingDirectory();
    bool SetCurrentWorkingDirectory(string directory);
    IModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings);
    object ActivateDoc3(string title, bool userDecision, int option, ref int errors);
    void CloseDoc(string title);
    object Frame();
    bool GetUserPreferenceToggle(int preference);
    void SetUserPreferenceToggle(int preference, bool value);
  }

  // The application's events as the bridge's session wires them through EventHooks (by name, on this
  // contract): the stand-in raises them on the thread that made the change.
  public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
  public delegate int DSldWorksEvents_FileOpenNotify2EventHandler(string FileName);
  public delegate int DSldWorksEvents_FileCloseNotifyEventHandler(string FileName, int reason);
  public delegate int DSldWorksEvents_DestroyNotifyEventHandler();
  public interface DSldWorksEvents_Event {
    event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
    event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;
    event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
    event DSldWorksEvents_DestroyNotifyEventHandler DestroyNotify;
  }

  public interface IModelDoc2 {
    IModelDocExtension Extension { get; }
    IConfigurationManager ConfigurationManager { get; }
    IFeatureManager FeatureManager { get; }
    ISketchManager SketchManager { get; }
    object SelectionManager { get; }
    object ActiveView { get; }
    bool ShowFeatureErrorDialog { get; set; }
    string GetPathName();
    string GetTitle();
    bool GetSaveFlag();
    int GetType();
    object FirstFeature();
    void ShowNamedView2(string name, int view);
    void ViewZoomtofit2();
    bool SaveBMP(string file, int width, int height);
    bool ForceRebuild3(bool topOnly);
    bool ShowConfiguration2(string name);
    void ClearSelection2(bool all);
    object GetActiveSketch2();
    void Insert3DSketch2(bool exitWithoutRebuild);
    void EditSketch();
    void BlankSketch();
    void GraphicsRedraw2();
    bool EditUndo2(int steps);
  }

  public interface IModelDocExtension {
    PackAndGo GetPackAndGo();
    object SavePackAndGo(PackAndGo packAndGo);
    object GetPersistReference3(object entity);
    object GetObjectByPersistReference3(object persistId, out int status);
    bool StartRecordingUndoObject();
    bool FinishRecordingUndoObject2(string name, bool discard);
    bool DeleteSelection2(int options);
  }

  public interface PackAndGo {
    bool IncludeDrawings { set; }
    bool IncludeSimulationResults { set; }
    bool IncludeSuppressed { set; }
    bool IncludeToolboxComponents { set; }
    bool FlattenToSingleFolder { set; }
    string AddSuffix { set; }
    bool GetDocumentNames(out object names);
    bool SetSaveToName(bool saveToOneFolder, string folder);
    bool GetDocumentSaveToNames(out object saveToNames, out object statuses);
  }

  public interface IConfigurationManager { IConfiguration ActiveConfiguration { get; } }
  public interface IConfiguration { string Name { get; } }

  public interface IFeatureManager { bool EditRollback(int position, string featureName); }

  public interface ISketchManager {
    ISketch ActiveSketch { get; }
    void InsertSketch(bool updateEditRebuild);
  }

  public interface ISelectionMgr {
    int GetSelectedObjectCount2(int mark);
    object GetSelectedObject6(int index, int mark);
  }

  public interface IFeature {
    string Name { get; }
    string GetTypeName2();
    string GetTypeName();
    int GetID();
    object GetNextFeature();
    object GetFirstSubFeature();
    object GetNextSubFeature();
    object GetSpecificFeature2();
    object IsSuppressed2(int configurationOption, object configurationNames);
    bool SetSuppression2(int action, int configurationOption, object configurationNames);
    bool Select2(bool append, int mark);
    int GetErrorCode2(out bool isWarning);
  }

  public interface IAssemblyDoc {
    object GetComponents(bool topLevelOnly);
    bool ResolveAllLightWeightComponents(bool warnUser);
  }

  public interface IComponent2 {
    string Name2 { get; }
    int Visible { get; set; }
    string ReferencedConfiguration { get; }
    IComponent2 GetParent();
    int GetSuppression();
    object GetChildren();
    string GetPathName();
  }

  public interface IModelView {
    long GetViewHWndx64();
    void RotateAboutCenter(double xAngle, double yAngle);
  }

  public interface IFrame { long GetHWndx64(); }

  public interface ISketch {
    bool Is3D();
    object GetSketchSegments();
    object GetSketchContours();
  }

  public interface ISketchContour {
    bool IsClosed();
    object GetSketchSegments();
  }

  public interface ISketchSegment {
    bool ConstructionGeometry { get; }
    int GetType();
    object GetID();
    ISketch GetSketch();
    double GetLength();
    bool Select4(bool append, object data);
  }

  public interface ISketchArc {
    int IsCircle();
    object GetCenterPoint2();
    object GetStartPoint2();
    object GetEndPoint2();
    double GetRadius();
  }

  public interface ISketchLine {
    object GetStartPoint2();
    object GetEndPoint2();
  }

  public interface ISketchPoint {
    double X { get; }
    double Y { get; }
    double Z { get; }
  }
}

namespace SolidWorks.Interop.swconst {
  /// <summary>
  /// The SOLIDWORKS enum also names a drawing type (3), which is missing here, so no document in
  /// this stub reports itself as a drawing.
  /// </summary>
  public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2 }
  public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1 }
  public enum swInConfigurationOpts_e { swThisConfiguration = 1 }
  public enum swComponentSuppressionState_e { swComponentSuppressed = 0 }
  public enum swComponentVisibilityState_e { swComponentHidden = 0, swComponentVisible = 1 }
  public enum swMoveRollbackBarTo_e { swMoveRollbackBarToEnd = 1, swMoveRollbackBarToAfterFeature = 2, swMoveRollbackBarToBeforeFeature = 3 }
  public enum swFeatureSuppressionAction_e { swSuppressFeature = 0, swUnSuppressFeature = 1 }
  public enum swFeatureError_e { swFeatureErrorNone = 0 }
}
