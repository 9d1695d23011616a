/*
 * Wraps an ordered list of transport channels behind one ITransportChannel and routes all traffic
 * through whichever child it managed to open. AddTransport fills the list, and the order of adding
 * sets priority. Open drops any previous choice, then tries children from the last added to the
 * first and keeps the first one that opens. Write reopens on demand while Read does not. Dispose
 * closes the current channel and disposes the children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseAdapter.Exceptions;
using log4net;

namespace BaseAdapterTransport.Core.Transport.Impl
{
    /// <summary>
    /// Представляет транспорт обмена данными (USB, IP, HTTP, etc).
    /// </summary>
    public class TransportCollaborator : ITransportChannel
    {
        // ******************************************** Fields & constants ********************************************
        private readonly IList<ITransportChannel> children = new List<ITransportChannel>();
        /// <summary>
        /// The child chosen by the last successful Open; null before Open, after Close and after a
        /// failed Open.
        /// </summary>
        private ITransportChannel currentTransport;
        /// <summary>
        /// Set once Dispose has run; makes Write and Read return at once instead of touching
        /// children.
        /// </summary>
        private volatile bool disposed;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        // ********************************************* Public members *********************************************
        public string ChannelIdent => currentTransport?.ChannelIdent ?? "<нет активного транспорта>";
        /// <summary>
        /// With no current channel the collaborator reports closed and an empty OpenError, so
        /// callers only ever see the state of the chosen child.
        /// </summary>
        public bool IsOpen => currentTransport?.IsOpen ?? false;
        public string OpenError => currentTransport?.OpenError ?? string.Empty;

        /// <summary>
        /// Counts registered children, not open ones.
        /// </summary>
        public int Count => children.Count;

        public void AddTransport(ITransportChannel transport)
        {
            // Nulls are rejected here, so Open only meets null children if the list is changed
            // another way; the last added child is tried first.
            if (transport == null) throw new ArgumentNullException(nameof(transport));

            children.Add(transport);
        }

        public bool Open()
        {
            // Open never returns false: it returns true or throws OpenAdapterException, here when
            // no child was added and below when none opens.
            if (!children.Any()) throw new OpenAdapterException("Нет транспорта для взаимодействия с устройством");

            // An already open choice is reused, so repeated Open calls do not reconnect.
            if (currentTransport != null && currentTransport.IsOpen) return true;
            // Drops the previous choice before the new search.
            EnsureCloseTransport();
            // LINQ Reverse yields a new sequence and leaves children unchanged; with children A,
            // B, C added in that order, the order tried is C, B, A, and if B opens, A is never
            // attempted.
            currentTransport = children.Reverse()
                .FirstOrDefault(transportChannel =>
                {
                    if (transportChannel == null) return false;

                    try
                    {
                        if (Log.IsDebugEnabled)
                            Log.Debug("Транспорт " + transportChannel.ChannelIdent + ": " + "Пробуем открыть открыть транспорт активный в конф. (по цепочке USB -> DirectIP -> TelvanorDevCloud).");
                        var result = transportChannel.Open();
                        if (Log.IsDebugEnabled) Log.Debug("Транспорт " + transportChannel.ChannelIdent + ": " + (result ? "открыт успешно" : "нет связи с устройством по транспорту") + ".");
                        return result;
                    }
                    catch (Exception)
                    {
                        if (Log.IsDebugEnabled) Log.Debug("Транспорт " + transportChannel.ChannelIdent + ": нет связи с устройством по транспорту (исключение при открытии).");
                        // An exception from a child's Open counts as a failed attempt, so the
                        // search moves on to the next child.
                        return false;
                    }
                });

            // Reached when every child was null, returned false or threw.
            if (currentTransport == null) throw new OpenAdapterException("Не удалось открыть соединение с устройством");
            if (Log.IsDebugEnabled) Log.Debug("Транспорт " + ChannelIdent + ": выбран в качестве активного для коммуникации.");
            return true;
        }
        
        public void Close()
        {
            // Unlike EnsureCloseTransport, this closes the current child whether or not it reports
            // open; children stay registered, so a later Open can select one again.
            if (currentTransport != null)
            {
                currentTransport.Close();
                currentTransport = null;
            }
        }

        public bool Write(byte[] buffer, int timeout = 0)
        {
            // Because Open throws when no child opens, Write can throw OpenAdapterException rather
            // than return false when it has to reopen.
            if (!EnsureHasOpenedTransport(true)) return false;
            return currentTransport?.Write(buffer, timeout) ?? false;
        }

        public byte[] Read(int timeout = 0)
        {
            // Read never reopens: a closed or disposed collaborator yields null.
            if (!EnsureHasOpenedTransport(false))
                return null;

            return currentTransport?.Read(timeout);
        }

        private bool EnsureHasOpenedTransport(bool reopenIfNeed)
        {
            if (disposed) return false; // Доступ к полям диспоузнутого объекта, после отвала апплета, обеспечивал хак при веб-подключении в клиенте.

            // When not open, only the Write path (reopenIfNeed set) tries Open.
            if (!IsOpen)
            {
                if (!reopenIfNeed) return false;
                if (!Open()) return false;
            }

            return true;
        }
        
        private void EnsureCloseTransport()
        {
            // Only an open child is closed, but the reference is cleared either way.
            if (currentTransport != null && currentTransport.IsOpen)
            {
                Log.Debug("Закрываем активный транспорт…");
                currentTransport.Close();
            }

            currentTransport = null;
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        // ********************************************** Service members **********************************************
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Closing and child disposal are guarded separately, so a throw while closing
                // still lets the children be disposed; failures are only logged.
                try
                {
                    Log.Debug(nameof(TransportCollaborator) + ".Dispose(bool disposing)");
                    Close();
                }
                catch (Exception e)
                {
                    Log.Debug("Транспорт " + ChannelIdent + ": Исключение при закрытии активного транспорта.", e);
                }

                try
                {
                    // The current child is among the children, so it is disposed here too; if a
                    // child's Dispose throws, the loop stops and the list is not cleared.
                    foreach (var child in children) child.Dispose();
                    children.Clear();
                }
                catch (Exception e)
                {
                    Log.Debug("Транспорт " + ChannelIdent + ": Исключение при финализации транспортов.", e);
                }
            }

            // Set even on a repeated call, so later Write and Read return at once.
            disposed = true;
        }

        ~TransportCollaborator()
        {
            Dispose(false);
        }
    }
}
