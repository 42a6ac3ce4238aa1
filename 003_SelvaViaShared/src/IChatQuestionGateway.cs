/*
 * Lists, fetches and resolves gateway questions, with events for connection status, arriving
 * questions and protocol errors. Answers map a string key to several strings and may be null.
 */
namespace SelvaVia.Shared;

public interface IChatQuestionGateway
{
    bool IsConnected { get; }

    event EventHandler<ConnectionStatus>? StatusChanged;
    event EventHandler<GatewayQuestionEvent>? QuestionReceived;
    event EventHandler? QuestionProtocolError;

    Task<GatewayQuestionList> ListQuestionsAsync();
    Task<GatewayQuestionRequest> GetQuestionAsync(string id);
    Task<string> ResolveQuestionAsync(string id, IReadOnlyDictionary<string, string[]>? answers);
}
