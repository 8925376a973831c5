/*
 * Exposes the inherited RabbitMQ options as a single amqp address. Assigning Uri parses the
 * address and fills credentials, host, port, virtual host, exchange and queue arguments. Host,
 * virtual host and exchange are replaced only while still empty or at their defaults, so values
 * set earlier win. Reading Uri formats the current option values back into an address with the
 * same query keys that Set reads.
 */
using RenneVik.CAP.RabbitMQ;

namespace RenneVik.CAP.Options
{
    /// <summary>
    /// <see href="https://www.rabbitmq.com/uri-spec.html"/>
    /// </summary>
    public sealed class RabbitMQSettings : RabbitMQOptions
    {
        public string Uri
        {
            get => Get();
            set => Set(value);
        }

        /// <summary>
        /// Only amqp addresses supply credentials; host, port, virtual host and query options are
        /// taken from any absolute address that parses.
        /// </summary>
        private void Set(string url)
        {
            // A blank or non-absolute address changes nothing.
            if (!string.IsNullOrWhiteSpace(url))
            {
                if (System.Uri.TryCreate(url, UriKind.Absolute, out System.Uri uri))
                {
                    if (uri.Scheme.Equals("amqp", StringComparison.OrdinalIgnoreCase))
                    {
                        // User info without a colon fills both the user name and the password with
                        // the same text.
                        if (!string.IsNullOrWhiteSpace(uri.UserInfo))
                        {
                            if (uri.UserInfo.Contains(":"))
                            {
                                // Empty pieces are dropped, so "guest:" gives one entry and an
                                // empty password.
                                var arr = uri.UserInfo.Trim().Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                if (arr.Length > 1)
                                {
                                    UserName = System.Uri.UnescapeDataString(arr[0].Trim());
                                    Password = System.Uri.UnescapeDataString(arr[1].Trim());
                                }
                                else
                                {
                                    UserName = System.Uri.UnescapeDataString(arr[0].Trim());
                                    Password = string.Empty;
                                }
                            }
                            else
                            {
                                UserName = System.Uri.UnescapeDataString(uri.UserInfo.Trim());
                                Password = System.Uri.UnescapeDataString(uri.UserInfo.Trim());
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(uri.Host))
                    {
                        // Only an empty host or localhost is replaced, so a host such as "mq1" set
                        // earlier stays.
                        if (string.IsNullOrWhiteSpace(HostName) || HostName == "localhost")
                        {
                            HostName = uri.Host;
                        }
                    }
                    // A Port that is already positive wins. System.Uri reports -1 for an amqp
                    // address with no port, so 5672, the AMQP default, is then used.
                    if (Port <= 0 && uri.Port > 0)
                    {
                        Port = uri.Port;
                    }
                    if (Port <= 0)
                    {
                        Port = 5672;
                    }
                    // The virtual host is taken from the path only while it is empty or the root.
                    if (string.IsNullOrWhiteSpace(VirtualHost) || VirtualHost == "/")
                    {
                        if (!string.IsNullOrWhiteSpace(uri.AbsolutePath.TrimStart('/')))
                        {
                            // The path without its leading slash, percent-decoded, names the
                            // virtual host: "/orders" is "orders" and "/%2f" is "/".
                            VirtualHost = System.Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
                        }
                    }
                    var data = uri.QueryString();
                    if (data is not null && data.Count > 0)
                    {
                        // The exchange is replaced only while it is empty or equal to
                        // DefaultExchangeName.
                        var value = data.Get("ExchangeName");
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (string.IsNullOrWhiteSpace(ExchangeName) || ExchangeName == DefaultExchangeName)
                            {
                                ExchangeName = value;
                            }
                        }
                        // The fallback given to ToInt is 24*60*60*1000*10 = 864,000,000
                        // milliseconds, which is ten days, and only positive values reach
                        // MessageTTL.
                        var ttlValue = data.Get("ttl").ToInt(defaultValue: 24 * 60 * 60 * 1000 * 10);
                        if (ttlValue > 0)
                        {
                            QueueArguments.MessageTTL = ttlValue;
                        }
                        // Mode and type are copied as given, without being checked against any
                        // list.
                        var modeValue = data.Get("mode");
                        if (!string.IsNullOrWhiteSpace(modeValue))
                        {
                            QueueArguments.QueueMode = modeValue;
                        }
                        var typeValue = data.Get("type");
                        if (!string.IsNullOrWhiteSpace(typeValue))
                        {
                            QueueArguments.QueueType = typeValue;
                        }
                    }
                }
            }
        }

        private string Get()
        {
            var url = "amqp://{0}:{1}@{2}:{3}/{4}?ExchangeName={5}&ttl={6}&mode={7}&type={8}";
            // Only the user name and password are escaped, and query values are written unescaped.
            // A virtual host of "/" trims to an empty path, which Set reads back as leaving
            // VirtualHost unchanged.
            return string.Format(url, System.Uri.EscapeDataString(UserName), System.Uri.EscapeDataString(Password), HostName, Port > 0 ? Port : 5672, VirtualHost.TrimStart('/'), ExchangeName, QueueArguments.MessageTTL, QueueArguments.QueueMode, QueueArguments.QueueType);
        }
    }
}
