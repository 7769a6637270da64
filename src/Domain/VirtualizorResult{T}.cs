using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

/// <summary>
/// The answer an operation gives: the value it produced or the single reason it did not produce one.
/// </summary>
/// <typeparam name="T">The outcome the operation reports.</typeparam>
public sealed class VirtualizorResult<T> where T : class
{
    /// <summary>
    /// Null only in a failed answer, even though the type is non-nullable; Value turns that null
    /// into an exception instead of handing it out.
    /// </summary>
    private readonly T _value;

    /// <summary>
    /// Private, so answers come only from Accept and Fail, and whether a failure is carried is
    /// fixed when the answer is made.
    /// </summary>
    private VirtualizorResult(T value, VirtualizorFailure? failure)
    {
        _value = value;
        Failure = failure;
    }

    /// <summary>
    /// The reason the operation failed, or <see langword="null"/> when it produced its outcome.
    /// </summary>
    public VirtualizorFailure? Failure { get; }

    /// <summary>
    /// The outcome the operation produced.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The operation did not produce an outcome; read <see cref="Failure"/> instead.
    /// </exception>
    public T Value => _value ?? throw new InvalidOperationException("A failed answer has no value.");

    /// <summary>
    /// Creates the answer of an operation that produced its outcome.
    /// </summary>
    /// <param name="value">The outcome the operation produced.</param>
    /// <returns>The answer.</returns>
    public static VirtualizorResult<T> Accept(T value) => new(value, null);

    /// <summary>
    /// Creates the answer of an operation that could not produce its outcome.
    /// </summary>
    /// <param name="failure">Why the operation could not produce its outcome.</param>
    /// <returns>The answer.</returns>
    public static VirtualizorResult<T> Fail(VirtualizorFailure failure) => new(null!, failure);
}
