// The suite keeps process-wide state (environment settings such as LORDADOR_CLOUD_URL and
// XDG_CONFIG_HOME, the current language, SharedAuth, the stand-in Revit's current UIApplication):
// test classes run one after another so that none sees another's settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
