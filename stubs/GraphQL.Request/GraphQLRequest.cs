// Stand-in for the GraphQL client's GraphQLRequest type, which the registry here does not serve:
// only the members GraphQlClient sets. It serializes as the JSON body {"query": …, "variables": …}.
using System.Text.Json.Serialization;

namespace GraphQL;

public class GraphQLRequest
{
    [JsonPropertyName("query")]
    public string Query { get; set; }

    [JsonPropertyName("variables")]
    public object? Variables { get; set; }
}
