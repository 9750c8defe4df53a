/*
 * Turns a device error code into an exception whose message is a Russian text picked by code,
 * keeping the number in ErrorCode. Known codes are 0 to 15, 32 and 33, 65 to 73, and 97 to 99; any
 * other code gets the unknown-error text. PiritClient throws it only for nonzero codes, after the
 * packet id and checksum have passed.
 */
using System;

namespace Pirit
{
	public class PiritProtocolException : Exception
	{
		/// <summary>
		/// The message is chosen from the code before the body runs, so a code of 0 would still
		/// give an exception carrying the no-error text.
		/// </summary>
		public PiritProtocolException(PiritResponse response)
			: base(GetMessage(response.ErrorCode))
		{
			ErrorCode = response.ErrorCode;
		}

		/// <summary>
		/// Holds the byte code from the response widened to int, so its range is 0 to 255.
		/// </summary>
		public int ErrorCode { get; private set; }

		private static string GetMessage(int errorCode)
		{
			switch (errorCode)
			{
				case 0:
					return "Команда выполнена без ошибок";

				case 1:
					return "Функция невыполнима при данном статусе ККМ";

				case 2:
					return "В команде указан неверный номер функции";

				case 3:
					return "Некорректный формат или параметр команды";

				case 4:
					return "Переполнение буфера коммуникационного порта";

				case 5:
					return "Таймаут при передаче байта информации";

				case 6:
					return "В протоколе указан неверный пароль";

				case 7:
					return "Ошибка контрольной суммы в команде";

				case 8:
					return "Конец бумаги";

				case 9:
					return "Принтер не готов";

				case 10:
					return "Текущая смена больше 24 часов";

				case 11:
					return "Разница во времени ККМ и указанного в команде начала работы больше 8 минут";

				case 12:
					return "Вводимая дата более ранняя, чем дата последней фискальной операции";

				case 13:
					return "Неверный пароль доступа к ФП";

				case 14:
					return "Отрицательный результат";

				case 15:
					return "Для выполнения команды необходимо закрыть смену";

				case 32:
					return "Фатальная ошибка ККМ";

				case 33:
					return "Нет свободного места в фискальной памяти ККМ";

				case 65:
					return "Некорректный формат или параметр команды ФН";

				case 66:
					return "Некорректное состояние ФН";

				case 67:
					return "Ошибка ФН";

				case 68:
					return "Ошибка криптографического сопроцессора в составе ФН";

				case 69:
					return "Исчерпан временной ресурс использования ФН";

				case 70:
					return "ФН переполнен";

				case 71:
					return "Неверные дата или время";

				case 72:
					return "Нет запрошенных данных";

				case 73:
					return "Переполнение (отрицательный итог документа, слишком много отделов для клиента)";

				case 97:
					return "Нет связи с ФН";

				case 98:
					return "Ошибка обмена с ФН";

				case 99:
					return "Слишком длинная команда для посылки в ФН";
                
                // Gaps such as 16 to 31 or 74 to 96 land here.
                default:
					return "Неизвестная ошибка";
			}
		}
	}
}
