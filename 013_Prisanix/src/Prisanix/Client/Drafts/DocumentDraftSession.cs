using System.Diagnostics;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Objects;

namespace Prisanix.Client.Drafts
{
	/// <summary>
	/// Итоги одной попытки отправить черновики на сервер.
	/// </summary>
	public sealed class DocumentDraftFlushResult
	{
		/// <summary>Отправлено черновиков документов, которые к тому времени уже были закрыты.</summary>
		public int OrphanSent { get; set; }

		/// <summary>
		/// Документы, которые отправить не удалось, и причина. Черновики в этом случае остаются в базе.
		/// </summary>
		public List<string> Problems { get; } = new();
	}

	/// <summary>
	/// Сеанс работы с черновиками документов.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Реагирует на события <c>ConnectionError</c> и <c>ConnectionRestore</c> и ни на что иное.
	/// </para>
	/// <para>
	/// На <c>ConnectionError</c> снимается копия каждого открытого документа; на
	/// <c>ConnectionRestore</c> копии отправляются методом SaveChanges того же подключения. Копия
	/// хранится, даже если отправить её не удалось, и отправится при следующей попытке.
	/// </para>
	/// </remarks>
	public sealed class DocumentDraftSession : Prisanix.UI.Abstractions.Drafts.IDocumentDraftSession, IEventSubscriber
	{
		/// <summary>Единственный экземпляр: подписка на события общая для процесса.</summary>
		public static readonly DocumentDraftSession Instance = new();

		/// <summary>
		/// Текст, который сообщает пользователю о записи несохранённых документов в локальный черновик.
		/// </summary>
		public const string CaptureNotice =
			"Несохранённые документы записаны в локальный черновик и будут отправлены на сервер после восстановления связи.";

		/// <summary>
		/// Срабатывает после попытки отправки, если были переотправленные документы или проблемы.
		/// </summary>
		public static event Action<DocumentDraftFlushResult> Flushed;

		private readonly object _sync = new();
		private readonly Dictionary<Guid, Func<DocumentObject>> _trackedDocuments = new();
		private readonly HashSet<Guid> _capturedThisSession = new();
		private DocumentDraftStore _store;
		private int _flushing;
		private bool _awaitingRestore;
		private int _lastCaptureCount;
		private string _pendingNotice;

		private DocumentDraftSession()
		{
		}

		public IEnumerable<string> Events => new[] { "ConnectionError", "ConnectionRestore" };

		/// <summary>Сколько документов записало последнее перехватывание.</summary>
		public int LastCaptureCount {
			get => this._lastCaptureCount;
			private set => this._lastCaptureCount = value;
		}

		/// <summary>Последний результат попытки отправки, ещё не показанный пользователю.</summary>
		public string PendingNotice {
			get => this._pendingNotice;
			private set => this._pendingNotice = value;
		}

		public string ConsumeNotice()
		{
			var notice = this.PendingNotice;
			this.PendingNotice = null;
			return notice;
		}

		/// <summary>Записал ли этот процесс копию документа при обрыве связи.</summary>
		public bool WasCaptured(Guid code)
		{
			lock (this._sync) {
				return this._capturedThisSession.Contains(code);
			}
		}

		/// <summary>
		/// Сообщает сеансу ссылку на открытый документ, чтобы он мог снять его копию при обрыве.
		/// </summary>
		/// <remarks>
		/// Вместо самого документа передаётся делегат: документ меняется прямо на экране, и копию
		/// нужно брать в момент обрыва. Ссылка лежит в памяти — для проверки того, что документ ещё
		/// открыт, и для обновления копии перед отправкой.
		/// </remarks>
		public void Track(Guid code, Func<DocumentObject> current)
		{
			if (code == Guid.Empty || current == null) {
				return;
			}
			lock (this._sync) {
				this._trackedDocuments[code] = current;
			}
		}

		public void Untrack(Guid code)
		{
			lock (this._sync) {
				this._trackedDocuments.Remove(code);
			}
		}

		/// <summary>Отменяет копию документа и отсеивает его из переотправки.</summary>
		/// <remarks>
		/// Без этого закрытие через «Отменить» не удаляло бы черновик, и отменённая копия
		/// могла бы уйти на сервер.
		/// </remarks>
		public void Discard(Guid code)
		{
			this.Untrack(code);
			this.Forget(code);
			try {
				this.Store.Delete(code);
			} catch (Exception ex) {
				Trace.WriteLine(ex);
			}
		}

		/// <summary>Удаляет копию после подтверждённой сервером записи этого документа.</summary>
		public void MarkSaved(Guid code)
		{
			this.Forget(code);
			try {
				this.Store.Delete(code);
			} catch (Exception ex) {
				Trace.WriteLine(ex);
			}
		}

		public void EventReceived(EventData data)
		{
			if (data == null) {
				return;
			}
			switch (data.EventName) {
				case "ConnectionError":
					this._awaitingRestore = true;
					this.CaptureOpen();
					break;
				case "ConnectionRestore":
					// Восстановление посреди попытки не запускает вторую.
					if (!this._awaitingRestore || this._flushing != 0) {
						return;
					}
					this._awaitingRestore = false;
					this.TryFlush();
					break;
			}
		}

		/// <summary>
		/// Записывает копию каждого отслеживаемого документа в локальный черновик.
		/// </summary>
		/// <remarks>
		/// Вызывается на <c>ConnectionError</c>. Копии накапливаются: записанные ранее копии от
		/// нового вызова не исчезают.
		/// </remarks>
		public void CaptureOpen()
		{
			List<Func<DocumentObject>> sources;
			lock (this._sync) {
				sources = new List<Func<DocumentObject>>(this._trackedDocuments.Values);
			}
			var captured = 0;
			var userCode = KApp.Context?.Users?.CurrentUser?.Code ?? Guid.Empty;
			if (userCode == Guid.Empty) {
				// Без пользователя черновик не к кому относить.
				this.LastCaptureCount = 0;
				return;
			}
			foreach (var current in sources) {
				try {
					var document = current();
					if (document == null || document.Code == Guid.Empty) {
						continue;
					}
					var copy = document.Clone();
					var record = new DocumentDraftRecord {
						DocCode = copy.Code,
						UserCode = userCode,
						ObjectName = copy.ObjectName,
						Number = copy.Number,
						LastUpdate = copy.LastUpdate,
						CapturedAt = DateTime.UtcNow,
						Payload = copy.ToFastBinary()
					};
					this.Store.Upsert(record);
					lock (this._sync) {
						this._capturedThisSession.Add(copy.Code);
					}
					captured++;
				} catch (Exception ex) {
					// Документ мог быть закрыт между снимком списка и вызовом.
					Trace.WriteLine(ex);
				}
			}
			this.LastCaptureCount = captured;
			if (captured > 0) {
				Prisanix.UI.Abstractions.Drafts.DocumentDraftBridge.NotifyCaptured();
			}
		}

		/// <summary>
		/// Отправляет все черновики текущего пользователя через текущее подключение.
		/// </summary>
		/// <returns>Результат попытки. Сам текст сообщения: <see cref="Format"/>.</returns>
		/// <remarks>
		/// Одновременный второй запуск возвращает пустой результат, не запуская отправку повторно.
		/// </remarks>
		public DocumentDraftFlushResult TryFlush()
		{
			if (Interlocked.CompareExchange(ref this._flushing, 1, 0) != 0) {
				return new DocumentDraftFlushResult();
			}
			var result = new DocumentDraftFlushResult();
			string notice;
			try {
				var context = KApp.Context;
				var userCode = context?.Users?.CurrentUser?.Code ?? Guid.Empty;
				if (context == null || userCode == Guid.Empty) {
					return result;
				}
				foreach (var record in this.Store.List(userCode).ToList()) {
					if (!this.RefreshFromOpenDocument(record, userCode)) {
						continue;
					}
					try {
						if (LatestSaved(context, record)) {
							result.Problems.Add(Problem(record, ""));
							continue;
						}
						var document = record.Payload.FromFastBinary<DocumentObject>();
						if (document == null) {
							this.Store.Delete(record.DocCode);
							this.Forget(record.DocCode);
							continue;
						}
						var eventResult = context.Repository.SaveChanges(document);
						if (eventResult == null || eventResult.Canceled) {
							result.Problems.Add(Problem(record, eventResult?.CancelReason ?? "запись отклонена"));
							continue;
						}
						// Документ, который к этому моменту уже закрыт, считается отправленным с обрыва.
						var open = false;
						lock (this._sync) {
							open = this._trackedDocuments.ContainsKey(record.DocCode);
						}
						this.Store.Delete(record.DocCode);
						this.Forget(record.DocCode);
						if (!open) {
							result.OrphanSent++;
						}
					} catch (Exception ex) {
						// Не удалось — запись остаётся, и повторная попытка отправит её.
						result.Problems.Add(Problem(record, ex.Message));
						// Нет связи: остальные копии ждут следующей попытки.
						this._awaitingRestore = true;
						break;
					}
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex);
			} finally {
				this._flushing = 0;
			}

			// Сообщение формируется даже без подписчика — чтобы PendingNotice дожил до чтения.
			notice = Format(result);
			if (!string.IsNullOrEmpty(notice)) {
				this.PendingNotice = notice;
				Flushed?.Invoke(result);
			}
			return result;
		}

		/// <summary>Текст для показа пользователю или <c>null</c>, если отправлять было нечего.</summary>
		public static string Format(DocumentDraftFlushResult result)
		{
			if (result == null || (result.OrphanSent == 0 && result.Problems.Count == 0)) {
				return null;
			}
			var lines = new List<string>();
			if (result.OrphanSent > 0) {
				lines.Add("Отправлено черновиков, сохранённых при обрыве связи: " + result.OrphanSent);
			}
			lines.AddRange(result.Problems);
			return string.Join(Environment.NewLine, lines);
		}

		// Ленивая инициализация: путь вычисляется только когда нужен, а не при подключении событий.
		private DocumentDraftStore Store =>
			this._store ??= new DocumentDraftStore(Path.Combine(Prisanix.UI.Abstractions.Settings.LocalUserParameter.GetAppDataDirectory(), "document-drafts.sqlite"));

		/// <summary>
		/// Обновляет копию из живого документа; <c>false</c> — документ закрыт и переносить его не надо.
		/// </summary>
		private bool RefreshFromOpenDocument(DocumentDraftRecord record, Guid userCode)
		{
			Func<DocumentObject> tracked;
			lock (this._sync) {
				this._trackedDocuments.TryGetValue(record.DocCode, out tracked);
			}
			if (tracked == null) {
				return true;
			}
			DocumentObject document;
			try {
				document = tracked();
			} catch (Exception ex) {
				Trace.WriteLine(ex);
				// Живого документа нет: сохранённый снимок уже записан при ConnectionError.
				return true;
			}
			if (document == null) {
				this.Store.Delete(record.DocCode);
				this.Forget(record.DocCode);
				return false;
			}
			try {
				var clone = document.Clone();
				record.ObjectName = clone.ObjectName;
				record.Number = clone.Number;
				record.LastUpdate = clone.LastUpdate;
				record.UserCode = userCode;
				record.CapturedAt = DateTime.UtcNow;
				record.Payload = clone.ToFastBinary();
				this.Store.Upsert(record);
			} catch (Exception ex) {
				// Запись уже сохранена по последнему перехватыванию.
				Trace.WriteLine(ex);
			}
			return true;
		}

		/// <summary>
		/// <c>true</c>, если версия документа на сервере отличается от версии копии: документ уже
		/// сохранён после обрыва, и отправка затёрла бы его изменения.
		/// </summary>
		private static bool LatestSaved(KAppContext context, DocumentDraftRecord record)
		{
			var metadata = context.Metadata?.CommonDocuments;
			if (metadata != null) {
				context.Cache.Remove(new Prisanix.Cache.CacheObjectKey(metadata, record.DocCode, Prisanix.Cache.Priority.Normal));
			}
			var header = context.Repository.GetDocumentHeader(record.DocCode);
			if (header == null) {
				return false;
			}
			return !TimesMatch(header.LastUpdate, record.LastUpdate);
		}

		/// <summary>Совпадение времени с точностью до двух секунд.</summary>
		private static bool TimesMatch(DateTime? first, DateTime? second)
		{
			if (!first.HasValue || !second.HasValue) {
				return !first.HasValue && !second.HasValue;
			}
			return first.Value.Subtract(second.Value).Duration() < TimeSpan.FromSeconds(2);
		}

		private static string Problem(DocumentDraftRecord record, string reason)
		{
			var name = string.IsNullOrWhiteSpace(record.Number) ? record.ObjectName : record.Number;
			return "Черновик «" + name + "» не отправлен: " + reason;
		}

		// Убирает документ из списка перехваченных в этом процессе.
		private void Forget(Guid code)
		{
			lock (this._sync) {
				this._capturedThisSession.Remove(code);
			}
		}
	}
}
