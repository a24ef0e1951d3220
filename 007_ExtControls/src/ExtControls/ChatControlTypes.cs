using System.Drawing;



namespace ExtControls
{
#region Enums

// Тип чата.
public enum ChatMessageType
{
	/// <summary>
	/// The numeric values are fixed explicitly, so reordering members does not change stored or
	/// compared numbers.
	/// </summary>
	Incoming = 0,						// Входящее сообщение.
	Outgouing = 1,						// Исходящее сообщение.
	SysInfo = 2,						// Системное уведомление.
	AuthReq = 3,						// Запрос на авторизацию.
	HistIncoming = 4,					// Входящее сообщение из истории.
	HistOutgouing = 5,					// Исходящее сообщение из истории.
	HistInc = HistIncoming,				// Other names of the history types (as ChatColorType spells them).
	HistOutg = HistOutgouing,
};

public enum ChatSelectType
{
	Text = 0,
	Message = 1,
	Range = Text						// Another name of Text: a range of characters is selected.
};


#endregion


#region Interfaces and delegates

// Тип делегата на событие "изменился один из цветов чата".
public delegate void ChatColorChangedD();

// Тип делегата на получение текста ячейки.
public delegate void GetVTCellTextDelegate(int col, object data, ref string text);



// Тип цвета чата.
public enum ChatColorType
{
	Delim = 0,
	IncomingHeader,
	OutgouingHeader,
	IncomingBack,
	OutgouingBack,
	SysInfoBack,
	AuthReq,
	HistInc,
	HistOutg,
	IncomingText,
	OutgouingText,
	DefaultText,		// Цвет текста по умолчанию.
	Selection,			// Выделение.
	/// <summary>
	/// Count of colour roles, for sizing arrays indexed by ChatColorType; keep it the last member.
	/// </summary>
	__InternalLast		// Служебный индекс конца.
};




// Интерфейс для списка данных ChatControlGr для отрисовки.
public interface ChatGrData
{
	/// <summary>
	/// Fonts and brushes are chosen by message kind together with the element kind inside the
	/// message.
	/// </summary>
	Font GetElemFont(ChatMessageType messType, Element.ElType extType);	// Шрифт данного типа.
	Brush GetTextBrush(ChatMessageType messType, Element.ElType extType);	// Получить кисть по заданному типу сообщения.
	Brush GetBackBrush(ChatMessageType type);

	Brush GetSelectionBrush();
	ChatSmilesData GetSmiles();		// Интерфейс к смайлам.
	
	/// <summary>
	/// Registers a clickable area in drawing coordinates so that later hits can call onClick.
	/// </summary>
	void AddVisibleObject(int left, int top, int right, int bottom, string text, ChatControlObj.OnClickD onClick);
	void OnLinkHit(int left, int top, int x, int y, string text);
	void OnShowText(int left, int top, int x, int y, string text);
}

#endregion

struct Selection
{
	public SelectionData begin;
	public SelectionData end;
	/// <summary>
	/// When false, begin and end are to be ignored.
	/// </summary>
	public bool used;
}

}
