// A stand-in for the maker's licensing client (namespace Mint.Client), which no registry serves
// and whose store cannot be reached from here. It holds only what Swatch calls.
namespace Mint.Client;

/// <summary>The licence store could not be reached.</summary>
public sealed class MintUnreachableException() : Exception("The licence store could not be reached. Check the connection and try again later.");

/// <summary>The licence store answered and refused; the message is meant for the user.</summary>
public sealed class MintRefusedException(string message) : Exception(message);
