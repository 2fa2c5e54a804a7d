using TinyMessenger;

/// <summary>
/// The interface language was chosen.
/// </summary>
public class ChangeLanguageMsg : ITinyMessage
{
    public LanguageMgr.LanguageType languageType;

    public ChangeLanguageMsg(LanguageMgr.LanguageType languageType)
    {
        this.languageType = languageType;
    }
}

/// <summary>
/// The URLs and the host are known, so the install check can start.
/// </summary>
public class InitedMessage : ITinyMessage
{
}

/// <summary>
/// The user clicked Install.
/// </summary>
public class UserInstallMessage : ITinyMessage
{
}

/// <summary>
/// The user paused (true) or continued (false) the download.
/// </summary>
public class UserPauseMessage : ITinyMessage
{
    public bool pause;

    public UserPauseMessage(bool pause)
    {
        this.pause = pause;
    }
}
