namespace RhinoCollab.Plugin;

/// <summary>Button style variants.</summary>
public enum MonoButtonVariant { Primary, Secondary, Ghost, Danger }
