using System.Collections;
using System.Drawing;
using System.Windows.Forms;


namespace ExtControls
{
/// <summary>
/// Property tree with two columns, caption and value; each row's node Data is a PTProperty, and
/// typed values are looked up by tag.
/// </summary>
public class PropertyTree : VirtualTree
{
	VirtualTreeNode currRoot = null;		// Текущий корневой нод.
	Hashtable data = new Hashtable();		// Таблица проперти.
	VirtualTreeNode editedNode;				// Сейчас редактируемый нод.
	TextBox textBox = new TextBox();		// Текст бокс, который покажем для редактирования текстовых параметров.


	// Конструктор.
	public PropertyTree() {
		Controls.Add(textBox);
		textBox.Visible = false;
		textBox.Font = textFont;
		RowSelect = true;
		ColCount = 2;
		editedNode = null;
	}


	// Указать ширину колонок в процентах.
	public void confColWidths(int c1, int c2) {
		int free_space = Width - ScrollBarWidth - 1;			// Свободное место.
		// Despite the "percent" wording, the first column gets c1/c2 of the free space, e.g. c1=1,
		// c2=2 with 200 free gives 100 and 100; c2 of zero throws.
		int colWidth1 = c1 * free_space / c2;
		// The second column takes the remainder so both columns always fill the free width
		// exactly.
		int colWidth2 = free_space - colWidth1;
		colWidths[0] = colWidth1;
		colWidths[1] = colWidth2;
	}


	// Добавить заголовок.
	public void addHeader(string text) {
		// Later add calls attach their rows under this header until the next header is added.
		currRoot = createAndAddNode(null, new PTP_Header(text, this));
	}


	// Число.
	public void addInt(string tag, string text, int value) {
		PTProperty property = new PTP_Integer(text, this, value);
		createAndAddNode(currRoot, property);
		// A repeated tag replaces the table entry, but the earlier row stays in the tree.
		data[tag] = property;
	}
	public void setInt(string tag, int value) {
		(data[tag] as PTP_Integer).Value = value;
	}
	public int getInt(string tag) {
		// Commits any open text edit first, so the caller sees what the user typed rather than the
		// stale value.
		readEditedValue();
		return (data[tag] as PTP_Integer).Value;
	}


	// Цвет.
	public void addColor(string tag, string text, Color value) {
		PTProperty property = new PTP_Color(text, this, value);
		createAndAddNode(currRoot, property);
		data[tag] = property;
	}
	public void setColor(string tag, Color value) {
		(data[tag] as PTP_Color).Value = value;
	}
	public Color getColor(string tag) {
		readEditedValue();
		return (data[tag] as PTP_Color).Value;
	}


	// Бул.
	public void addBool(string tag, string text, bool value) {
		PTProperty property = new PTP_Bool(text, this, value);
		createAndAddNode(currRoot, property);
		data[tag] = property;
	}
	public void setBool(string tag, bool value) {
		(data[tag] as PTP_Bool).Value = value;
	}
	public bool getBool(string tag) {
		readEditedValue();
		return (data[tag] as PTP_Bool).Value;
	}


	// Выдать текст для указанной ячейки.
	protected override void OnGetVTCellText(int col, object data, ref string text, ref bool boldText) {
		// Выводим текст.
		PTProperty property = (PTProperty)data;
		text = col==0 ? property.Caption : property.getText();
		boldText = property.haveBoldText();
	}


	// Нарисовать ячейку.
	protected override bool OnDrawTreeItem(int col, object data, Graphics g, Rectangle rect) {
		PTProperty property = (PTProperty)data;
		return property.drawTreeItem(g, rect);
	}



	// Обработать клик по ячейке.
	protected override void OnCellClicked(int col, int row, int x, int y) {
		// Only a click on the value column counts as a real click; a caption click behaves like a
		// plain row move.
		clickReaction(col, row, col==1);
	}
	// Обработать реакцию на быстрый или обычный клик по ячейке.
	void clickReaction(int col, int row, bool realClicked) {
		VirtualTreeNode node = getVisibleItem(row);
		PTProperty property = (PTProperty)node.Data;

		// Обрабатываем клик.
		if(!property.clickReaction(realClicked)) {
			// When the property does not want editing, an open editor is saved and hidden.
			readEditedValue();
			textBox.Visible = false;
			return;
		}

		// Если редактировали value - то запишем.
		readEditedValue();

		// Открываем редактор, если нужно.
		this.showTextEditor(col, row);
	}


	// Открыть редактор текста, если надо.
	void showTextEditor(int col, int row) {
		if(col!=1)
			return;

		VirtualTreeNode node = getVisibleItem(row);
		PTProperty property = (PTProperty)node.Data;
		string text = property.getText();
		// A null text means the property has no text editor, for example one drawn as a colour or
		// switch.
		if(text==null)
			return;

		// Отобразим ячейку в виде текстового бокса.
		Rectangle rect;
		getCellRect(col, row, out rect, true);
		// The box is widened by one pixel on each side so it covers the cell's grid lines.
		textBox.Top = rect.Top-1;
		textBox.Left = rect.Left-1;
		textBox.Width = rect.Width+1;
		textBox.Height = rect.Height+1;

		textBox.Visible = true;
		textBox.Text = text;
		textBox.Focus();


		// Remembered so that readEditedValue writes back into this row even after the selection
		// moves.
		editedNode = node;
	}

    // Сохранить то, что поменял в новое значение.
    void readEditedValue()
    {
        if (editedNode == null || !textBox.Visible)
            return;

        PTProperty property = (PTProperty)editedNode.Data;
        property.setText(textBox.Text);
        textBox.Visible = false;
        editedNode = null;
    }



	// Обработать изменение состояния грида.
	protected override void OnGridChange(ChangeState type) {
		switch(type) {
			case ChangeState.SizeChanged:
			case ChangeState.TopLeftChanged:
				// Scrolling or resizing would leave the box over the wrong cell, so the edit is
				// committed and closed.
				readEditedValue();
				break;
			case ChangeState.PosChanged:
				// Keyboard row movement reacts like a non-real click, so no editor opens without a
				// value-column tap.
				clickReaction(Col, Row, false);
				break;
			default:
				break;
		}
	}




	// Выдать обновления в указанном значении параметра.
	public void InvalidateValue(PTProperty invProperty) {
		int numRows = getVisibleItemsCount();
		for(int i=0; i<numRows; ++i) {
			VirtualTreeNode node = getVisibleItem(i);
			PTProperty property = (PTProperty)node.Data;
			// Matched by reference; the same property may sit in several visible rows, and each
			// value cell is invalidated.
			if(invProperty==property) {
				Rectangle rect;
				getCellRect(1, i, out rect, true);
				Invalidate(rect);
			}
		}
	}
}
}
