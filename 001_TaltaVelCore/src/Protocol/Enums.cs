namespace TaltaVel.Core.Protocol;

public enum SessionMode
{
    Attended,
    Unattended,
}

public enum TransferDirection
{
    ToHost,
    ToViewer,
}

public enum HostAuthMode
{
    None,
    Password,
}
