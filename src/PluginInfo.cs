namespace LateJoinWithYourFriends;

// What the loader's build generates from the project.
public static class PluginInfo
{
    public const string PLUGIN_GUID = "LateJoinWithYourFriends";
    public const string PLUGIN_NAME = "Late Join With Your Friends";
    public const string PLUGIN_VERSION = "1.0.0";
}
