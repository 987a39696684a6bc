namespace ZALMERA.UEScript;

/// <summary>
/// One row of the data-flow contract: a field's kind, its producer and source, the
/// consumer it is meant for, and its current status and consumer.
/// </summary>
public sealed class ContractField(
	ContractFieldKind kind,
	string producer,
	string original,
	string consumer,
	ContractFieldStatus status,
	string consumerLocation)
{
	/// <summary>
	/// Shorthand for a field with no consumer yet: status Unconsumed and consumer "—".
	/// </summary>
	public ContractField(ContractFieldKind kind, string producer, string original, string consumer)
		: this(kind, producer, original, consumer, ContractFieldStatus.Unconsumed, "—") { }

	public readonly ContractFieldKind Kind = kind;
	public readonly string Producer = producer, Source = original;
	public readonly string ConsumerTarget = consumer, ConsumerNow = consumerLocation;
	public readonly ContractFieldStatus Status = status;
}
