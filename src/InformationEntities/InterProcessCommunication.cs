/*
 * Keeps a process-wide registry of named channels so separate parts of the program share one
 * channel object per name. GetChannel uses a read lock for the usual lookup and takes the write
 * lock only to insert; RemoveChannel follows the same pattern. The dictionary is created lazily on
 * the first insertion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Threading;

namespace CrmToOnline.InformationEntities
{
    public class InterProcessCommunication
    {
        private static readonly AsyncReaderWriterLock ChannelLock = new AsyncReaderWriterLock();
        private static Dictionary<string, InterProcessCommunicationChannel> _channels;

        [ItemNotNull]
        public static async Task<T> GetChannel<T>(string name) where T : InterProcessCommunicationChannel, new()
        {
            using (await ChannelLock.ReadLockAsync())
            {
                // If the stored channel is not a T, the as cast yields null instead of throwing.
                if (_channels?.ContainsKey(name) == true)
                    return _channels[name] as T;
            }

            var channel = new T();
            using (await ChannelLock.WriteLockAsync())
            {
                if (_channels == null)
                    _channels = new Dictionary<string, InterProcessCommunicationChannel>();

                // Another caller may have added the name between releasing the read lock and
                // taking the write lock, so the check is repeated and the new channel is dropped
                // in that case.
                if (_channels.ContainsKey(name))
                    return _channels[name] as T;

                _channels.Add(name, channel);
            }

            return channel;
        }

        public static async Task RemoveChannel(string name)
        {
            using (await ChannelLock.ReadLockAsync())
            {
                if (_channels == null || !_channels.ContainsKey(name))
                    return;
            }

            using (await ChannelLock.WriteLockAsync())
            {
                if (_channels == null)
                    return;

                _channels.Remove(name);
            }
        }
    }

    public abstract class InterProcessCommunicationChannel
    {
    }
}
