/*
 * Implements a transport channel that reaches one device through a cloud relay. Open creates a
 * DevCloudClient, connects it and creates a proxy for the normalized serial number. Write sends
 * bytes through the client, and Read waits for packets that the client's ProxyData event has
 * queued. The openCaused flag and the hasErrors event mirror each other, so every path that clears
 * the flag also wakes a Read blocked in TryDequeue. Client errors, failed writes and read timeouts
 * all clear the flag; IsOpen is then false until Open discards the old client and builds a new
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Telvanor.Configuration;
using Telvanor.DevCloud.DevCloudClient;
using Core.Common;
using Core.SApi;
using log4net;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	public class CloudProxy : ITransportChannel, IDisposable
	{
		/// <summary>
		/// Shared by all instances; only TelvanorDevCloudAddress is read from it, when Open builds
		/// a client.
		/// </summary>
		private static ISystemConfiguration Configuration { get; } = new SystemConfiguration();

		/// <summary>
		/// Время ожидания операции записи (Write).
		/// </summary>
		public const int DefaultNetTimeout = 30000;

		/// <summary>
		/// Минимальное время ожидания операции записи (Write).
		/// </summary>
		public const int MinNetTimeout = 5000; // 5с

		private static readonly ILog log = LogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Created by Open and cleared by Close; methods copy it into a local once, so a concurrent
		/// Close cannot null it while they use it.
		/// </summary>
		private volatile IDevCloudClient devCloudClient;

		/// <summary>
		/// Holds the same normalized value as idSn; this one is passed to client calls, idSn is
		/// compared with event identifiers and shown in ChannelIdent.
		/// </summary>
		private readonly string sn;

		/// <summary>
		/// Backing field of OpenCaused; write it only through the property so hasErrors stays in
		/// step.
		/// </summary>
		private volatile bool openCaused;

		private readonly string idSn;

		private string channelIdent;

		/// <summary>
		/// Packets from OnProxyData waiting for Read; the queue and incomeHasAnything are changed
		/// only under incomeHasAnythingSyncObj, and the event stays signaled while the queue holds
		/// packets.
		/// </summary>
		private readonly Queue<byte[]> income = new Queue<byte[]>();
		private readonly object incomeHasAnythingSyncObj = new object();
		private readonly EventWaitHandle incomeHasAnything;

		/// <summary>
		/// Manual-reset event signaled whenever OpenCaused is set to false, so TryDequeue stops
		/// waiting as soon as the channel is closed.
		/// </summary>
		private readonly EventWaitHandle hasErrors;

		private volatile bool disposed;

		/// <summary>
		/// These stopwatches run only when debug logging is enabled and feed only log messages.
		/// </summary>
		private readonly Stopwatch proxyLifetime = new Stopwatch();
		private readonly Stopwatch writeReadDelta = new Stopwatch();
		private readonly Stopwatch sentReadDelta = new Stopwatch();

		/// <param name="idSn">
		/// Идентификатор устройства в облаке. Например: "0123-4567 8900 abcd".
		/// Пробелы и дефисы внутри кода SN игнорируются.
		/// </param>
		public CloudProxy(string idSn)
		{
			if (String.IsNullOrWhiteSpace(idSn))
				throw new ArgumentException(
					"Device serial number must not be null or empty", "idSn");

			// E.g. "0123-4567 8900 abcd" becomes "012345678900ABCD"; an input such as "- -" passes
			// the first check but is empty here and is rejected.
			sn = idSn
				.Replace(" ", String.Empty)
				.Replace("-", String.Empty)
				.ToUpperInvariant();
			if (String.IsNullOrWhiteSpace(sn))
				throw new ArgumentException(
					"Device serial number must not be null or empty", "idSn");

			this.idSn =
				idSn.Replace(" ", String.Empty)
				    .Replace("-", String.Empty)
				    .ToUpperInvariant();

			OpenError = String.Empty;

			incomeHasAnything = new ManualResetEvent(false);
			hasErrors = new ManualResetEvent(false);
		}

		public bool IsOpen
		{
			get
			{
				// The flags are tested before IsConnected queries the client; WaitOne(0) only
				// polls hasErrors without blocking.
				return !disposed &&
					!hasErrors.WaitOne(0) &&
					OpenCaused &&
					IsConnected();
			}
		}

		/// <summary>
		/// Пустая строка в случае успешного открытия порта, либо текст ошибки.
		/// </summary>
		public string OpenError { get; }

		/// <summary>
		/// Built on first use and cached.
		/// </summary>
		public string ChannelIdent => channelIdent ??
			(channelIdent = $"TelvanorDevCloud: {idSn}");

		private bool OpenCaused
		{
			get { return openCaused; }
			// Setting the flag also drives hasErrors: true resets it, false signals it and
			// releases a waiting TryDequeue. After Dispose the event may already be disposed,
			// which is why ObjectDisposedException is ignored.
			set
			{
				openCaused = value;

				try
				{
					if (!disposed)
					{
						if (value)
						{
							hasErrors.Reset();
						}
						else
						{
							hasErrors.Set();
						}
					}
				}
				catch (ObjectDisposedException) { /* To be ignored. */ }
			}
		}

		/// <summary>
		/// Returns true at once if a proxy is already marked open. Otherwise it drops any earlier
		/// client, creates a new one subscribed to ProxyData and Error, connects it (waiting up to
		/// 60000 ms unless it is already connected) and creates the proxy. A failure to build the
		/// client is only logged; the null client then makes Open return false.
		/// </summary>
		public bool Open()
		{
			EnsureThatNotDisposed();
			var debugEnabled = log.IsDebugEnabled;
			if (debugEnabled)
			{
				log.Debug($"{ChannelIdent}: Соединяемся с облаком…");
			}

			if (OpenCaused)
			{
				return true;
			}

			// исключим остатки неважно чего
			Close();

			try
			{
				devCloudClient = new DevCloudClient
				{
					CloudUri =
					Configuration.TelvanorDevCloudAddress
				};
				devCloudClient.ProxyData += OnProxyData;
				devCloudClient.Error += OnError;
			}
			catch (Exception e)
			{
				log.Debug("Ошибка при инициализации CloudClient.", e);
			}

			// использовать нужно только через функцию:
			// может быть попытка открыть закрытый клиент
			var client = SafeGetClient();

			if (client == null)
			{
				return false;
			}

			// The assignment leaves OpenCaused true after a successful connect; CreateProxy then
			// sets it again from its own result.
			if (!(OpenCaused = client.IsConnected() ||
				client.Open(60000)))
			{
				if (log.IsWarnEnabled)
				{
					log.Warn($"{ChannelIdent}: Не удалось соединиться с облаком.");
				}
				return false;
			}
			else if (!CreateProxy())
			{
				// A connected client without a proxy is closed and dropped, so the next Open
				// starts from scratch.
				Close();
				return false;
			}
			else
			{
				if (debugEnabled)
				{
					log.Debug($"{ChannelIdent}: Соединение с облаком успешно установлено.");
				}
			}
			return true;
		}

		/// <summary>
		/// Clears OpenCaused first, which signals hasErrors and wakes any waiting reader, then
		/// closes the connection if it is still up, unsubscribes the handlers and disposes the
		/// client. Exceptions while closing are logged and not rethrown; with no client or after
		/// Dispose it returns without doing anything.
		/// </summary>
		public void Close()
		{
			if (disposed) return;

			// Local copy so a concurrent Open or Close cannot swap the field under this method.
			var client = devCloudClient;
			if (client == null) return;

			// ничего не ждём, никакого Dispose

			try
			{
				OpenCaused = false;

				try
				{
					if (client.IsConnected())
					{
						log.Debug($"{ChannelIdent}: Закрытие proxy-соединения.");
						client.Close();
					}
				}
				catch (ObjectDisposedException)
				{
					log.Info("CloudClient уже был финализирован до вызова Close().");
				}
				catch (Exception e)
				{
					/// исключение при закрытии соединения — совсем нормальная вещь
					log.Info("CloudClient: исключение при закрытии соединения.", e);
				}

				try
				{
					// Handlers are removed before disposal so a late event cannot reach this
					// instance.
					client.ProxyData -= OnProxyData;
					client.Error -= OnError;
					client.SafeSafeDispose();

					devCloudClient = null;
				}
				catch (Exception e)
				{
					log.Debug("Ошибка при финализации CloudClient.", e);
				}
			}
			catch (ObjectDisposedException) { /* To be ignored. */ }
		}

		/// <param name="timeout">Таймаут на чтение, мс. 0 — default.</param>
		/// <returns>Данные из порта или null, если не в точке открытия.</returns>
		public byte[] Read(int timeout = 0)
		{
			// Returns null rather than throwing when the channel is not open or no packet arrives
			// in time; both cases clear OpenCaused, so a single timeout keeps IsOpen false until
			// Open is called again.
			EnsureThatNotDisposed();

			if (!IsOpen)
			{
				OpenCaused = false;
				return null;
			}

			var debugEnabled = log.IsDebugEnabled;

			byte[] data;
			// A timeout of 0 means DefaultNetTimeout (30000 ms); other values go to TryDequeue,
			// which raises 1 to 4999 up to 5000.
			var dequeued = timeout == 0 ?
				TryDequeue(out data, DefaultNetTimeout) :
				TryDequeue(out data, timeout);
			// Stopping both here lets the log line below report the wait measured from before and
			// from after the send.
			if (debugEnabled)
			{
				writeReadDelta.Stop();
				sentReadDelta.Stop();
			}

			if (dequeued)
			{
				return data;
			}

			OpenCaused = false;

			if (debugEnabled)
			{
				log.Debug($"{ChannelIdent}: Не получен ответ от устройства за {writeReadDelta.ElapsedMilliseconds}/{sentReadDelta.ElapsedMilliseconds}мс.");
			}

			return null;
		}

		/// <param name="timeout">Таймаут на запись, мс. 0 -- default.</param>
		public bool Write(byte[] buffer, int timeout = 0)
		{
			// Sends the whole buffer in one SendData call; any non-Ok result, including
			// ConnectBefore when there is no client, clears OpenCaused and returns false.
			EnsureThatNotDisposed();

			if (!IsOpen)
			{
				OpenCaused = false;
				return false;
			}

			var debugEnabled = log.IsDebugEnabled;

			if (debugEnabled)
			{
				// writeReadDelta starts before the send and sentReadDelta after it, so Read can
				// log both intervals.
				writeReadDelta.Restart();
			}

			var error = SendData(buffer);
			if (debugEnabled)
			{
				sentReadDelta.Restart();
			}

			if (error != DevCloudClientErrors.Ok)
			{
				if (debugEnabled)
				{
					log.Debug($"{ChannelIdent}: Не удалось отправить данные tm: {proxyLifetime.Elapsed:hh\\:mm\\:ss}, {error}");
				}
				OpenCaused = false;
			}

			return error == DevCloudClientErrors.Ok;
		}

		/// <summary>
		/// Обработчик события после установления
		/// proxy-подключения при поступлении.
		/// </summary>
		/// <param name="sender">Параметр sender.</param>
		/// <param name="proxyDataEventArgs">Данные, которые нужно «получить».</param>
		private void OnProxyData(object sender,
			ProxyDataEventArgs proxyDataEventArgs)
		{
			// Empty packets are dropped, and so are packets for another device; the comparison is
			// ordinal against the normalized identifier, so the event's IdSn must be uppercase
			// with no spaces or hyphens to match.
			if (proxyDataEventArgs.Data == null ||
				proxyDataEventArgs.Data.Length == 0)
			{
				return;
			}

			if (!String.Equals(idSn, proxyDataEventArgs.IdSn, StringComparison.Ordinal))
				return;

			lock (incomeHasAnythingSyncObj)
			{
				income.Enqueue(proxyDataEventArgs.Data);
				// The event is set only when the queue goes from empty to one packet; it stays set
				// until TryDequeue or ClearIncome empties the queue.
				if (income.Count == 1)
				{
					incomeHasAnything.Set();
				}
			}
		}

		private void OnError(object sender, ErrorEventArgs e)
		{
			if (e == null)
				return;

			if (log.IsDebugEnabled)
			{
				log.Debug($"Транспорт: ошибка при открытии {channelIdent}. " +
					$"Принято оповещение об ошибке соединения для " +
					$"TelvanorDevCloud: {e.IdSn}: {e.ClientError}.");
			}

			DoError(e.IdSn, e.ClientError.ToCloudClientError());
		}

		/// <summary>
		/// Closed tears down the whole client whichever device it names; other errors are acted on
		/// only for this device. Ok is ignored and every other error closes the proxy, leaving the
		/// next Open to rebuild it. Exceptions are logged and rethrown to the caller, which is
		/// either the client's Error event or CloseProxy.
		/// </summary>
		private void DoError(string eIdSn, CloudClientErrors clientError)
		{
			if (clientError == CloudClientErrors.Closed)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug($"{ChannelIdent}: Закрытие proxy-соединения внутри клиентской библиотеки (ошибка, сокет и др.).");
				}

				Close();
				return;
			}

			if (!String.Equals(idSn, eIdSn, StringComparison.Ordinal))
				return;

			try
			{
				switch (clientError)
				{
					case CloudClientErrors.ClientOffline:
						CloseProxy();
						break;
					case CloudClientErrors.SendProxyDataError:
						CloseProxy();
						break;
					case CloudClientErrors.Ok:
						/// Пока проигнорируем.
						break;
					default:
						/// Будем пытаться переоткрыться при следующем случае.
						CloseProxy();
						break;
				}
			}
			catch (Exception e)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug($"{ChannelIdent}: Обработчик сообщений об ошибках от облака.", e);
				}
				throw;
			}
		}

		/// <summary>
		/// Empties the income queue first so packets left from an earlier proxy cannot be taken as
		/// replies, then asks the client for a proxy to sn and sets OpenCaused from the result.
		/// </summary>
		private bool CreateProxy()
		{
			EnsureThatNotDisposed();

			var debugEnabled = log.IsDebugEnabled;

			if (debugEnabled)
			{
				log.Debug($"{ChannelIdent}: Очищаем очередь данных для proxy-соединения.");
			}
			ClearIncome();

			if (debugEnabled)
			{
				log.Debug($"{ChannelIdent}: Создаем proxy-соединение.");
			}
			var client = SafeGetClient();
			if (client == null)
			{
				return false;
			}

			var error = client.CreateProxy(sn);
			OpenCaused = error == DevCloudClientErrors.Ok;

			if (error != DevCloudClientErrors.Ok)
			{
				if (log.IsWarnEnabled)
				{
					log.Warn($"{ChannelIdent}: Создание " +
						$"proxy-соединение не удалось: " +
						$"{error}");
				}

				/// На всякий пожарный.
				CloseProxy();

				return false;
			}
			else if (debugEnabled)
			{
				proxyLifetime.Restart();
			}
			return true;
		}

		/// <summary>
		/// Reads and clears OpenCaused before any client call, so of overlapping calls only the
		/// first asks the client to close the proxy. When that succeeds it reports ClientOffline
		/// through DoError, which calls CloseProxy again; that nested call finds the flag already
		/// false and does not contact the client.
		/// </summary>
		private void CloseProxy()
		{
			if (disposed)
			{
				OpenCaused = false;
				return;
			}

			var debugEnabled = log.IsDebugEnabled;
			if (debugEnabled)
			{
				proxyLifetime.Stop();
			}

			var openCaused = OpenCaused;
			if (debugEnabled && openCaused)
			{
				log.Debug($"{ChannelIdent}: Закрытие proxy-соединение. " +
					$"Время жизни соединения: " +
					$"{proxyLifetime.Elapsed:hh\\:mm\\:ss}");
			}

			OpenCaused = false;

			if (openCaused)
			{
				// res is null when there is no client, and null does not equal Ok.
				var res = SafeGetClient()?.CloseProxy(sn);
				if (res == DevCloudClientErrors.Ok)
				{
					try
					{
						/// Вызовем обработку ошибки извне.
						DoError(sn, CloudClientErrors.ClientOffline);
					}
					catch (Exception e)
					{
						log.Error("Исключение обработчика приема ошибки от облака", e);
					}
				}
			}
		}

		/// <summary>
		/// The event is reset along with the clear so a later wait does not wake for packets that
		/// no longer exist.
		/// </summary>
		private void ClearIncome()
		{
			lock (incomeHasAnythingSyncObj)
			{
				if (income.Count != 0)
				{
					income.Clear();
					incomeHasAnything.Reset();
				}
			}
		}

		/// <summary>
		/// Takes a queued packet at once if there is one. Otherwise, if the channel is still open,
		/// it waits for hasErrors or incomeHasAnything and then tries the queue again. WaitAny
		/// reports the lowest signaled index, so a closed channel wins over pending data.
		/// </summary>
		private bool TryDequeue(out byte[] data, int timeout = DefaultNetTimeout)
		{
			// E.g. 2000 becomes 5000; 0 and negative values pass unchanged, and -1 makes WaitAny
			// wait without limit.
			if (timeout > 0 && timeout < MinNetTimeout)
			{
				timeout = MinNetTimeout;
			}

			lock (incomeHasAnythingSyncObj)
			{
				if (income.Count != 0)
				{
					data = income.Dequeue();
					if (income.Count == 0)
					{
						incomeHasAnything.Reset();
					}
					return true;
				}
			}

			var debugEnabled = log.IsDebugEnabled;
			if (!IsOpen)
			{
				data = null;

				if (debugEnabled)
				{
					log.Debug($"{ChannelIdent}: При ожидании ответа proxy-соединение закрыто другой стороной.");
				}
				return false;
			}

			if (disposed)
			{
				data = null;
				return false;
			}

			var id = WaitHandle.WaitAny(
				new[] { hasErrors, incomeHasAnything }, timeout);
			if (id == 0 || id == WaitHandle.WaitTimeout)
			{
				if (id == 0)
				{
					if (debugEnabled)
					{
						log.Debug($"{ChannelIdent}: При ожидании ответа proxy-соединение закрыто другой стороной.");
					}
				}
				else
				{
					if (debugEnabled)
					{
						log.Debug($"{ChannelIdent}: Истекло время ожидания ответа от устройства {timeout} мс.");
					}
				}

				data = null;
				return false;
			}

			lock (incomeHasAnythingSyncObj)
			{
				if (income.Count != 0)
				{
					data = income.Dequeue();
					if (income.Count == 0)
					{
						incomeHasAnything.Reset();
					}
					return true;
				}
			}

			// Reached when the event fired but the queue was emptied in between, for example by
			// ClearIncome.
			data = null;
			return false;
		}

		private void EnsureThatNotDisposed()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(
					"CloudProxy", $"CloudProxy для {idSn} уже финализирован.");
			}
		}

		/// <summary>
		/// Throws after Dispose; otherwise returns the current client, which is null before Open or
		/// after Close.
		/// </summary>
		private IDevCloudClient SafeGetClient()
		{
			EnsureThatNotDisposed();
			return devCloudClient;
		}

		/// <summary>
		/// Соединен ли "репитер" с сервером.
		/// </summary>
		public bool IsConnected()
		{
			EnsureThatNotDisposed();

			// False until Open has succeeded and again after any failure clears OpenCaused, even
			// if the client itself is still connected.
			return OpenCaused && (SafeGetClient()?.IsConnected() ?? false);
		}

		#region API

		/// <summary>
		/// Each API call returns ConnectBefore instead of calling the client when none exists; Set
		/// and TryGet take an explicit device id, while CreateWaitProxy and SendData use this
		/// channel's sn.
		/// </summary>
		public DevCloudClientErrors Set(string idSn, string key, string data)
		{
			EnsureThatNotDisposed();

			var client = SafeGetClient();
			if (client == null) return DevCloudClientErrors.ConnectBefore;

			return client.Set(idSn, key, data);
		}

		public DevCloudClientErrors TryGet(string idSn, string key, out string data)
		{
			EnsureThatNotDisposed();

			var client = SafeGetClient();
			if (client == null)
			{
				data = null;
				return DevCloudClientErrors.ConnectBefore;
			}

			return client.TryGet(idSn, key, out data);
		}

		public DevCloudClientErrors CreateWaitProxy()
		{
			EnsureThatNotDisposed();

			var client = SafeGetClient();
			if (client == null) return DevCloudClientErrors.ConnectBefore;

			return client.CreateWaitProxy(sn);
		}

		public DevCloudClientErrors SendData(byte[] data)
		{
			EnsureThatNotDisposed();

			var client = SafeGetClient();
			if (client == null) return DevCloudClientErrors.ConnectBefore;

			return client.SendData(sn, data);
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Closes the client, disposes the income event under the queue lock, clears OpenCaused so
		/// hasErrors is signaled before it is disposed, then disposes hasErrors. Each step catches
		/// and logs its own exception so the later steps still run. The finalizer takes the same
		/// path.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				var debugEnabled = log.IsDebugEnabled;
				if (debugEnabled)
				{
					log.Debug($"{ChannelIdent}: Финализация proxy-соединения.");
				}

				try
				{
					Close();
				}
				catch (Exception e)
				{
					if (debugEnabled)
					{
						log.Debug($"{ChannelIdent}: Ошибка при закрытии proxy-соединения с облаком.", e);
					}
				}

				try
				{
					lock (incomeHasAnythingSyncObj)
					{
						incomeHasAnything.SafeSafeDispose();
						income.Clear();
					}
				}
				catch (Exception e)
				{
					if (debugEnabled)
					{
						log.Debug($"{ChannelIdent}: Ошибка при закрытии proxy-соединения с облаком.", e);
					}
				}

				try
				{
					OpenCaused = false;
				}
				catch (Exception e)
				{
					if (debugEnabled)
					{
						log.Debug($"{ChannelIdent}: Ошибка при взведении флага ошибки при финализации proxy-соединения с облаком.", e);
					}
				}

				try
				{
					hasErrors.SafeDispose();
				}
				catch (Exception e)
				{
					if (debugEnabled)
					{
						log.Debug($"{ChannelIdent}: Ошибка при закрытии proxy-соединения с облаком.", e);
					}
				}
			}
			// After this, Open, Read, Write, IsConnected and the API methods throw
			// ObjectDisposedException, while Close and IsOpen just return.
			disposed = true;
		}

		~CloudProxy()
		{
			Dispose(false);
		}

		#endregion
	}
}
