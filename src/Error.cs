namespace Talneren.Diadoc
{
	/// <summary>
	/// Error codes returned in SendDocumentResult.
	/// </summary>
	public enum Error
	{
		InCorrectSettings = 1, // Ошибка в настройках. Неверный API-токен, Логин или Пароль или на них нет права
		LoginFailed = 2,  // Ошибка авторизации в Диадок
		EmptyInn = 3, // Все Must-поля с ИНН должны быть заполнены
		FileNotFound = 4, // Не найден КЭП для выбранного доступа к системе
		EmptyOrganization = 5, // Не заполнены обязательные поля для Организации
		ErrorInDiadocApi = 6, // Произошла ошибка. Подробности см. в журнале (DiadocAuthorithation)
		SignsNotFound = 7, // Не нйдены файлы подписи для контрагента
	}
}
