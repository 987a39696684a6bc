namespace ZALMERA.UEScript;

/// <summary>
/// One row of the data-flow contract: a field's kind, its producer and source, the
/// consumer it is meant for, and its current status and consumer.
/// </summary>
public sealed class ContractField(
	ContractFieldKind kind,
	string producer,
	string source,
	string consumerTarget,
	ContractFieldStatus status,
	string consumerNow)
{
	/// <summary>
	/// Shorthand for a field with no consumer yet: status Unconsumed and consumer "—".
	/// </summary>
	public ContractField(ContractFieldKind kind, string producer, string source, string consumerTarget)
		: this(kind, producer, source, consumerTarget, ContractFieldStatus.Unconsumed, "—") { }

	public readonly ContractFieldKind Kind = kind;
	public readonly string Producer = producer, Source = source;
	public readonly string ConsumerTarget = consumerTarget, ConsumerNow = consumerNow;
	public readonly ContractFieldStatus Status = status;
}
