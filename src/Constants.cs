namespace PELDEBEX.ServerCluster.Channel.Encrypted;

public static class Constants
{
    // The key request that EncryptedServerChannelSink answers with a new session.
    public const string Key01 = "getkey";

    // What EncryptedServerChannelSink throws for a session it does not hold.
    public const string Msg02 = "The encrypted channel operation error";

    public const string Msg01 = "Encrypted call failed. server: {0}, uri: {1}";
    public const string Msg05 = "Encrypted reply could not be decrypted. server: {0}, uri: {1}";
    public const string Msg06 = "Encrypted channel handshake failed: the server could not be reached";
    public const string Msg07 = "Encrypted channel handshake failed";
}
