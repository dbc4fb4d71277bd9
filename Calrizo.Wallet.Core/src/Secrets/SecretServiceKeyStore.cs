using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace Calrizo.Wallet.Secrets
{
    /// <summary>
    /// The key of the secrets file as an item in the Secret Service, the one GNOME uses its
    /// keyring for and KDE Wallet serves too. The protocol is small — sign in with a plain
    /// session, search for the item, then read or create it — so it is spoken over the bus
    /// directly rather than through libsecret, which this daemon does not link.
    /// </summary>
    internal sealed class SecretServiceKeyStore : ISecretKeyItem
    {
        private const string BusName      = "org.freedesktop.DBus";
        private const string BusPath      = "/org/freedesktop/DBus";
        private const string BusInterface = "org.freedesktop.DBus";

        private const string ServiceName = "org.freedesktop.secrets";
        private const string ServicePath = "/org/freedesktop/secrets";

        private const string ServiceInterface    = "org.freedesktop.Secret.Service";
        private const string CollectionInterface = "org.freedesktop.Secret.Collection";
        private const string ItemInterface       = "org.freedesktop.Secret.Item";

        private const string Label = "CALRIZO agent wallet: key of the secrets file";

        private const string ContentType = "application/octet-stream";

        /// <summary>
        /// This bounds both the connect and every call. A timeout comes out as IOException.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>Whether a Secret Service answers on the session bus at all.</summary>
        public void CheckAvailable()
        {
            // Connecting, finding the service and opening a session is the whole test; the work
            // itself does nothing.
            WithSession(static (_, _) => 0);
        }

        public byte[]? Get()
        {
            return WithSession(static (connection, session) =>
            {
                var (unlocked, locked) = Search(connection);

                if (unlocked.Length == 0)
                {
                    // a key that is there but behind a locked collection is not the same as
                    // no key, and making up a fresh one over it would lose the old one
                    if (locked.Length != 0)
                        throw new IOException("the key in the Secret Service is locked");
                    return null;
                }

                // If several items carry the attributes, only the first unlocked one is read.
                return ReadSecret(connection, session, unlocked[0]);
            });
        }

        public void Set(byte[] value)
        {
            WithSession((connection, session) =>
            {
                string collection = DefaultCollection(connection);
                // "/" is the reply when no collection holds the "default" alias.
                if (collection == "/")
                    throw new IOException("the Secret Service has no default collection to keep the key in");

                MessageWriter w = connection.GetMessageWriter();
                // CreateItem (attributes, secret, replace) -> (item, prompt)
                w.WriteMethodCallHeader(destination: ServiceName, path: collection,
                    @interface: CollectionInterface, member: "CreateItem",
                    signature: "a{sv}(oayays)b");

                ArrayStart properties = w.WriteDictionaryStart();
                w.WriteDictionaryEntryStart();
                w.WriteString("org.freedesktop.Secret.Item.Label");
                w.WriteVariantString(Label);
                w.WriteDictionaryEntryStart();
                w.WriteString("org.freedesktop.Secret.Item.Attributes");
                // The attributes sit inside a variant, so the variant's own signature comes before
                // the dictionary.
                w.WriteSignature("a{ss}");
                WriteAttributes(ref w);
                w.WriteDictionaryEnd(properties);

                w.WriteStructureStart();
                w.WriteObjectPath(session);
                // The plain algorithm has no encryption parameters, so the secret goes as raw
                // bytes.
                w.WriteArray(Array.Empty<byte>());
                w.WriteArray(value);
                w.WriteString(ContentType);

                // replace = true overwrites an item with the same attributes instead of adding a
                // second one.
                w.WriteBool(true);

                (_, string prompt) = Call(connection, w.CreateMessage(),
                    static (message, _) =>
                    {
                        Reader r = message.GetBodyReader();
                        return (r.ReadObjectPathAsString(), r.ReadObjectPathAsString());
                    });

                // a prompt means the collection was locked and the caller is asked to
                // unlock it; this point has no window to route one to, so it is named
                // rather than left untried
                if (prompt != "/")
                    throw new IOException(
                        "the Secret Service needs the collection unlocked before the wallet can keep its key");

                return 0;
            });
        }

        // --- bus calls ---

        private static string DefaultCollection(Connection connection)
        {
            MessageWriter w = connection.GetMessageWriter();
            w.WriteMethodCallHeader(destination: ServiceName, path: ServicePath,
                @interface: ServiceInterface, member: "ReadAlias", signature: "s");
            w.WriteString("default");

            return Call(connection, w.CreateMessage(), static (message, _) =>
                message.GetBodyReader().ReadObjectPathAsString());
        }

        private static (string[] Unlocked, string[] Locked) Search(Connection connection)
        {
            MessageWriter w = connection.GetMessageWriter();
            w.WriteMethodCallHeader(destination: ServiceName, path: ServicePath,
                @interface: ServiceInterface, member: "SearchItems", signature: "a{ss}");
            // Set and Search write the same two attributes, so the item Set creates is the one Get
            // finds.
            WriteAttributes(ref w);

            return Call(connection, w.CreateMessage(), static (message, _) =>
            {
                Reader r = message.GetBodyReader();
                // SearchItems answers two arrays in this order: unlocked items, then locked ones.
                string[] unlocked = r.ReadArrayOfObjectPath().Select(static p => p.ToString()).ToArray();
                string[] locked = r.ReadArrayOfObjectPath().Select(static p => p.ToString()).ToArray();
                return (unlocked, locked);
            });
        }

        private static byte[] ReadSecret(Connection connection, string session, string item)
        {
            MessageWriter w = connection.GetMessageWriter();
            w.WriteMethodCallHeader(destination: ServiceName, path: item,
                @interface: ItemInterface, member: "GetSecret", signature: "o");
            w.WriteObjectPath(session);

            return Call(connection, w.CreateMessage(), static (message, _) =>
            {
                // GetSecret answers (session, parameters, value, content type); only the
                // value matters
                Reader r = message.GetBodyReader();
                // The reply body is a single struct, which D-Bus aligns to 8 bytes before its
                // first field.
                r.AlignStruct();
                r.ReadObjectPathAsString();
                r.ReadArrayOfByte();
                byte[] value = r.ReadArrayOfByte();
                r.ReadString();
                return value;
            });
        }

        private static void WriteAttributes(ref MessageWriter writer)
        {
            ArrayStart dictionary = writer.WriteDictionaryStart();

            writer.WriteDictionaryEntryStart();
            writer.WriteString("application");
            writer.WriteString("org.talnebex.wallet");

            writer.WriteDictionaryEntryStart();
            writer.WriteString("kind");
            writer.WriteString("secrets-key");

            writer.WriteDictionaryEnd(dictionary);
        }

        // --- connection ---

        /// <summary>Runs a piece of work on a session signed in with the plain algorithm.</summary>
        private T WithSession<T>(Func<Connection, string, T> work)
        {
            string address = Address.Session ?? "";
            // A null or blank address means there is no session bus to reach.
            if (string.IsNullOrWhiteSpace(address))
                throw new IOException("there is no D-Bus session bus");

            // Each operation opens its own connection and disposes it at the end; nothing stays
            // open between calls.
            using var connection = new Connection(address);
            Run(connection.ConnectAsync());

            // ask the bus whether anyone owns the Secret Service's name
            bool present = Call(connection, NameHasOwnerCall(connection), static (message, _) =>
                message.GetBodyReader().ReadBool());

            if (!present)
                throw new IOException("the session bus has no Secret Service");

            // The service is asked only after the bus reports an owner. A service the bus could
            // start on demand but is not running counts as absent.
            string session = OpenPlainSession(connection);
            return work(connection, session);
        }

        private static MessageBuffer NameHasOwnerCall(Connection connection)
        {
            MessageWriter w = connection.GetMessageWriter();
            w.WriteMethodCallHeader(destination: BusName, path: BusPath,
                @interface: BusInterface, member: "NameHasOwner", signature: "s");
            w.WriteString(ServiceName);

            return w.CreateMessage();
        }

        /// <summary>
        /// Signs in with the "plain" algorithm, which sends the secret without a session key.
        /// </summary>
        private static string OpenPlainSession(Connection connection)
        {
            MessageWriter w = connection.GetMessageWriter();
            w.WriteMethodCallHeader(destination: ServiceName, path: ServicePath,
                @interface: ServiceInterface, member: "OpenSession", signature: "sv");
            w.WriteString("plain");
            // The plain algorithm takes an empty string as its input.
            w.WriteVariantString("");

            return Call(connection, w.CreateMessage(), static (message, _) =>
            {
                // the answer is (output, session); the output is skipped
                Reader r = message.GetBodyReader();
                // The output variant is read only to step past it.
                r.ReadVariantValue();
                return r.ReadObjectPathAsString();
            });
        }

        private static T Call<T>(Connection connection, MessageBuffer message,
                                 MessageValueReader<T> reader)
        {
            try
            {
                Task<T> task = connection.CallMethodAsync(message, reader);
                // The call is awaited synchronously. A timeout ends the wait, and the connection
                // is disposed when the work unwinds.
                return task.WaitAsync(Timeout).GetAwaiter().GetResult();
            }
            catch (TimeoutException e)
            {
                throw new IOException("the Secret Service did not answer in time", e);
            }
            // everything else a dead or missing Secret Service causes: connection refused,
            // a reset socket, a D-Bus error reply
            catch (Exception e) when (e is not OutOfMemoryException and not IOException)
            {
                // IOException passes through unwrapped and OutOfMemoryException untouched.
                // Everything else becomes IOException, the one type the stores' callers catch.
                throw new IOException("the Secret Service did not answer: " + e.Message, e);
            }
        }

        private static void Run(ValueTask task)
        {
            try
            {
                // The same wrapping as in Call, so connect failures also arrive as IOException.
                task.AsTask().WaitAsync(Timeout).GetAwaiter().GetResult();
            }
            catch (TimeoutException e)
            {
                throw new IOException("the session bus did not answer in time", e);
            }
            catch (Exception e) when (e is not OutOfMemoryException and not IOException)
            {
                throw new IOException("the session bus could not be reached: " + e.Message, e);
            }
        }
    }
}
