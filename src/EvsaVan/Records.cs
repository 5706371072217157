namespace EvsaVan;

/// <summary>
/// What Program hands the agent: its config file and, in temporary mode, the process it outlives
/// only briefly.
/// </summary>
internal sealed record AgentOptions(string ConfigPath, int ParentPid);

/// <summary>
/// The device identity that SecretStore keeps protected on disk.
/// </summary>
internal sealed record AgentConfiguration(string ApiBase, string AgentToken, string RustDeskPath, bool MediaConsent);

/// <summary>
/// The invite and API base appended to the executable.
/// </summary>
internal sealed record EnrollmentOverlay(string Invite, string ApiBase);

/// <summary>
/// A download approved by the server: RustDesk's installer or a new build of the agent.
/// </summary>
internal sealed record UpdatePayload(string Version, string DownloadUrl, long Size, string Sha256);

internal sealed record RegistrationResponse(string AgentToken, UpdatePayload RustDesk);

internal sealed record HeartbeatResponse(int HeartbeatSeconds = 0, RemoteActionEnvelope? Action = null);

internal sealed record RemoteActionEnvelope(string Id, string Action, UpdatePayload Payload);
