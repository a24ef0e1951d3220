/*
 * Plugs a chat message view into the host: on first start it registers a "New Chat" dialog factory
 * and, once all plugins are loaded, seeds missing config keys, loads the smiley strip and table,
 * and sets the chat control's menu strings. It also builds its own settings tab with a preset
 * combo box above a property tree. One list in ProcessOptions drives three passes: Writing fills
 * the tree from the config, Preset copies a chosen preset into the tree, and Reading stores the
 * tree back into the config. Once the config is stored, ApplyOptions pushes the settings to every
 * open NewChatDialog. StartConfig must run before ReadConfig or a preset choice, and CloseConfig
 * drops the settings controls.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using ExtControls;
using mChat.Core;
using mChat.Controls;
using mChat.Interface;


namespace mChat.Plugins.Chat
{
    /// <summary>
    /// Host-facing plugin object; one instance holds both the shared smiley table and the state of
    /// the settings page while it is open.
    /// </summary>
    public class ChatPlugin : mChatPlugin, mChatConfigControlPlugin
    {
        /// <summary>
        /// Lets Start tell the first call, which registers the dialog and subscribes to events,
        /// from later calls, which only reapply options.
        /// </summary>
        private bool _isFirstStart=true;
        /// <summary>
        /// Colour-key attributes built after plugins load, so every smiley is drawn with the
        /// strip's key colour made transparent.
        /// </summary>
        private ImageAttributes smileys_attr;
        /// <summary>
        /// Font size as it was when the settings page opened; ReadConfig compares it with the
        /// stored value to decide whether chat text must be reformatted.
        /// </summary>
        private int last_font_size;
        /// <summary>
        /// Smiley setting as it was when the settings page opened, used like last_font_size.
        /// </summary>
        private bool last_use_smiles;

        // Config vars
        private ExtControls.PropertyTree opt_tree;
        /// <summary>
        /// Config key to string value for the chosen preset; it exists only between StartConfig and
        /// CloseConfig, and a missing key means that row is left alone.
        /// </summary>
        private System.Collections.Hashtable preset_values;
        private System.Windows.Forms.ComboBox cbx_preset;

        /// <summary>
        /// Kind of a row in the settings tree; Sector is a header with no config key.
        /// </summary>
        private enum OptType
        {
            Sector,
            Integer,
            Boolean,
            Color
        }

        /// <summary>
        /// Which direction ProcessOptions moves values: tree from config, config from tree, or tree
        /// from preset_values.
        /// </summary>
        private enum OptionsStage
        {
            Reading,
            Writing,
            Preset
        }

        /// <summary>
        /// A single table passed to every NewChatDialog, so loading or clearing it here affects all
        /// chat windows.
        /// </summary>
        private ChatSmilesData smiles = new ChatSmilesData();

        public ChatPlugin()
        {
        }
        #region mChatPlugin Members

        /// <summary>
        /// Only the first call registers the "New Chat" dialog and hooks the after-init event, so
        /// calling Start again never adds a duplicate dictionary key or a second handler.
        /// </summary>
        public void Start()
        {
            if (_isFirstStart)
            {
                mChatDialogInfo diinfo = new mChatDialogInfo();
                diinfo.DialogCreator = new fenlerenDialogCreate(this.OnNewDialogCreate);
                Global.RegisteredDialogs.Add("New Chat", diinfo);
                // Loading waits for this event, since the smiley strip and settings come from
                // ConfigParser, which the other plugins must have finished setting up.
                Global.NotifyQueue.OnAfterInitPlugins+=new mChatEvent(NotifyQueue_OnAfterInitPlugins);
            }
            else
            {
                // A restart reapplies settings to open chats without reformatting their text.
                ApplyOptions(false);
            }
            
            _isFirstStart = false;
        }

        
        /// <summary>
        /// The owner contact is not used; every dialog gets the same shared smiley table.
        /// </summary>
        private ImgsChatDialogControl OnNewDialogCreate(ContactItem owner)
        {
            return new NewChatDialog(this.smiles);
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Returns the same text used as the key of the registered dialog.
        /// </summary>
        public string Name()
        {
            return "New Chat";
        }

        #endregion

        /// <summary>
        /// Defaults are written first so every later read of a newchat_ key finds a value.
        /// </summary>
        private void NotifyQueue_OnAfterInitPlugins(object eventdata)
        {
            this.SetDefaultConfigValues();
            // The top-left pixel of the strip is taken as the transparent colour; giving
            // SetColorKey the same low and high colour keys out that exact colour only.
            Color alphakey = ConfigParser.Instance.smileys.GetPixel(0, 0);
            this.smileys_attr = new ImageAttributes();
            this.smileys_attr.SetColorKey(alphakey, alphakey);

            // Загрузка смайлов
            this.smiles.Clear();
            string[] smiles = ConfigParser.Instance.settings_smileys.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            // Entries come in pairs: a name with '_' standing for a space, then its index in the
            // smiley strip. Empty words are skipped and a last name without an index is left out;
            // a non-numeric index throws in Convert.ToInt32.
            for (int index=0; index+1<smiles.Length; index+=2)
            {
                this.smiles.AddCorr(smiles[index].Replace('_', ' '), Convert.ToInt32(smiles[index+1]));
            }
            // Each smiley is a square cell as wide as the strip is tall, so a strip 16 pixels high
            // holds cells at x = 0, 16, 32 and so on.
            int smile_width = ConfigParser.Instance.smileys.Height;
            this.smiles.SetSizes(smile_width, smile_width);
            // The table calls back here to draw a smiley, keeping all image access in this plugin.
            this.smiles.OnPaintImage = new ChatSmilesData.OnPaintImageD(this.OnPaintSmile);

            ExtControls.ChatControl.SetLangStrings(
                ConfigParser.Instance.GetLangValue("[plug.newchat]copy"),
                ConfigParser.Instance.GetLangValue("[plug.newchat]clear_all"),
                ConfigParser.Instance.GetLangValue("[plug.newchat]copy_link"),
                ConfigParser.Instance.GetLangValue("[plug.newchat]open_link")
                );
        }

        /// <summary>
        /// Copies cell number index from the strip into a square at (x, y) with the colour key
        /// applied; with a 16-pixel strip, index 3 reads source x = 48 to 63.
        /// </summary>
        private void OnPaintSmile(Graphics g, int index, int x, int y)
        {
            int wh = ConfigParser.Instance.smileys.Height;
            g.DrawImage(ConfigParser.Instance.smileys, new Rectangle(x, y, wh, wh),
                index*wh, 0, wh, wh, GraphicsUnit.Pixel, this.smileys_attr);
        }

        /// <summary>
        /// Writes a default only for keys that are still null, so values the user has stored are
        /// never overwritten.
        /// </summary>
        private void SetDefaultConfigValues()
        {
            string[] names_n_values = {
                                          "newchat_font_size", "9",
                                          "newchat_concat_mess", "True",
                                          "newchat_use_smiles", "True",
                                          "newchat_use_delim", "True",
                                          "newchat_show_nick", "False",
                                          "newchat_sel_message", "False",
                                          "newchat_sel_color", Color.Aqua.ToArgb().ToString(),
                                          "newchat_text_color", Color.Black.ToArgb().ToString(),
                                          "newchat_inc_time_color", Color.Gray.ToArgb().ToString(),
                                          "newchat_inc_text_color", Color.Black.ToArgb().ToString(),
                                          "newchat_inc_back_color", 15138526.ToString(),
                                          "newchat_out_time_color", Color.Gray.ToArgb().ToString(),
                                          "newchat_out_text_color", Color.Black.ToArgb().ToString(),
                                          "newchat_out_back_color", 15921906.ToString(),
                                          "newchat_info_color", 13684991.ToString(),
                                          "newchat_sys_req_color", 16761024.ToString(),
                                          "newchat_delim_color", Color.Gray.ToArgb().ToString(),
                                          "newchat_inc_hback_color", 14737663.ToString(),
                                          "newchat_out_hback_color", 13684975.ToString(),
            };
            
            // The array holds name and value in turns, 38 strings here, so there are 19 pairs;
            // pair i has its name at 2i and its value at 2i+1.
            int num_names= names_n_values.Length/2;
            for (int index=0; index<num_names; index++)
            {
                if (ConfigParser.Instance[names_n_values[index*2]] == null)
                {
                    ConfigParser.Instance[names_n_values[index*2]]=names_n_values[index*2+1];
                }
            }

            
        }


        #region mChatConfigControlPlugin Members

        /// <summary>
        /// Dropping these references ends the settings session; ReadConfig or a preset choice after
        /// this would find them null.
        /// </summary>
        public void CloseConfig()
        {
            this.opt_tree = null;
            this.preset_values = null;
            this.cbx_preset = null;
        }

        /// <summary>
        /// The Reading pass must run first, because the comparison below reads the values it has
        /// just stored.
        /// </summary>
        public void ReadConfig()
        {
            this.ProcessOptions(OptionsStage.Reading);
            // Full reformatting is asked for only when the smiley setting or the font size differs
            // from what StartConfig saw; a colour-only change just reconfigures the dialogs.
            bool apply = ((this.last_use_smiles != ConfigHelper.GetBool("newchat_use_smiles")) ||
                (this.last_font_size != ConfigHelper.GetInt("newchat_font_size"))   );
            this.ApplyOptions(apply);
        }

        /// <summary>
        /// Walks every tab of the main form and reconfigures only those whose tag is a contact and
        /// whose message log is a NewChatDialog; other tabs, such as the settings tab tagged with
        /// this plugin, are skipped.
        /// </summary>
        private void ApplyOptions(bool reformat_text)
        {
            gsForm MainForm = Global.MainForm as gsForm;
            for (int index=0; index<MainForm.tabControl.Count; index++)
            {
                fenlerenTabItem ti = MainForm.tabControl.GetItem(index);
                mChat.Core.ContactItem contact = ti.Tag as mChat.Core.ContactItem;
                if (contact!=null)
                {
                    NewChatDialog dlog = ((ContactIFace)contact["interface"]).dialog.messagelog as NewChatDialog;
                    if (dlog!=null)
                    {
                        dlog.ConfigureChat(reformat_text);
                    }
                }
            }
        }

        /// <summary>
        /// One handler per row and pass; the caption is looked up under the [plug.newchat] prefix,
        /// and the name is the config key, null for headers.
        /// </summary>
        private void OptionElem(OptionsStage stage, OptType type, string name, string caption)
        {
            // Writing adds rows in call order, so the order in ProcessOptions is the order shown
            // in the tree.
            if (stage == OptionsStage.Writing)
            {
                string lang_caption = ConfigParser.Instance.GetLangValue("[plug.newchat]"+caption);
                switch (type)
                {
                    case OptType.Sector:
                        this.opt_tree.addHeader(lang_caption);
                        break;
                    case OptType.Integer:
                        // Integer and Boolean rows parse the raw config string, so a stored value
                        // that does not parse throws here.
                        this.opt_tree.addInt(name, lang_caption, Convert.ToInt32(mChat.Core.ConfigParser.Instance[name]));
                        break;
                    case OptType.Boolean:
                        this.opt_tree.addBool(name, lang_caption, Convert.ToBoolean(mChat.Core.ConfigParser.Instance[name]));
                        break;
                    case OptType.Color:
                        this.opt_tree.addColor(name, lang_caption, ConfigHelper.GetColor(name));
                        break;
                }
                return;
            }

            // Получить данные
            if (stage == OptionsStage.Reading)
            {
                // Headers have no case here, so a Sector row stores nothing; colours are saved as
                // their signed ARGB integer text, the same form the defaults use.
                switch (type)
                {
                    case OptType.Color:
                        mChat.Core.ConfigParser.Instance[name] = this.opt_tree.getColor(name).ToArgb().ToString();
                        break;
                    case OptType.Integer:
                        mChat.Core.ConfigParser.Instance[name] = this.opt_tree.getInt(name).ToString();
                        break;
                    case OptType.Boolean:
                        mChat.Core.ConfigParser.Instance[name] = this.opt_tree.getBool(name).ToString();
                        break;
                }
                return;
            }

            // Установить значения из набора
            if (stage == OptionsStage.Preset)
            {
                // Headers carry no key, so the Preset pass skips them.
                if (name==null)
                    return;
                
                // Keys a preset does not set, such as newchat_sel_message which no preset sets,
                // keep their current value in the tree.
                if (this.preset_values[name]==null)
                    return;

                switch (type)
                {
                    case OptType.Integer:
                        this.opt_tree.setInt(name, Convert.ToInt32(this.preset_values[name]));
                        break;
                    case OptType.Boolean:
                        this.opt_tree.setBool(name, Convert.ToBoolean(this.preset_values[name]));
                        break;
                    case OptType.Color:
                        // The alpha byte is forced to 255, so a value given as a plain RGB number
                        // below 2^24 still gives an opaque colour, while a value whose top byte is
                        // already all ones is unchanged.
                        this.opt_tree.setColor(name, Color.FromArgb(Convert.ToInt32(this.preset_values[name]) | (255<<24)));
                        break;
                }
            }


        }

        /// <summary>
        /// Opens a settings session: clears preset state, records the two values ReadConfig
        /// compares against, then builds the tab, combo box and tree.
        /// </summary>
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tab_control)
        {
            this.preset_values = new System.Collections.Hashtable();

            // Saved before the user can edit anything, so ReadConfig can tell whether these two
            // settings changed during the session.
            this.last_font_size = ConfigHelper.GetInt("newchat_font_size");
            this.last_use_smiles = ConfigHelper.GetBool("newchat_use_smiles");

            Graphics tab_g = tab_control.CreateGraphics();
            // The cast binds before the division, so a text height of 13.6 gives (int)14.6 = 14
            // and 14 / 3 = 4 pixels of margin.
            int Ver_sep = (int)(tab_g.MeasureString("#", tab_control.Font).Height+1)/3;
            tab_g.Dispose();
            fenlerenTabItem ti = tab_control.AddItem(mChat.Core.ConfigParser.Instance.GetLangValue("[plug.newchat]config"), Color.LightGray);
            ti.Tag = this;
            
            #region opt_tree
            this.opt_tree = new ExtControls.PropertyTree();

            Label lbl_preset = new Label();
            lbl_preset.Text = ConfigParser.Instance.GetLangValue("[plug.newchat]preset")+": ";
            Graphics ti_g = ti.CreateGraphics();
            // The label is made exactly as wide as its text plus 4 pixels so the combo box can
            // start right after it.
            lbl_preset.Width = (int)(ti_g.MeasureString(lbl_preset.Text, lbl_preset.Font).Width+4);
            ti_g.Dispose();
            lbl_preset.Top = Ver_sep;
            lbl_preset.Left = Ver_sep;

            this.cbx_preset = new ComboBox();
            this.cbx_preset.Items.Add("ala nConvers");
            this.cbx_preset.Items.Add("ala Miranda");
            this.cbx_preset.Items.Add("Hacker :-)");
            this.cbx_preset.Items.Add("High contrast");
            this.cbx_preset.Items.Add("Borland");
            this.cbx_preset.Items.Add("Sands");
            this.cbx_preset.Left = lbl_preset.Width+Ver_sep;
            this.cbx_preset.Top = Ver_sep;
            // The combo box stretches to the right edge of the tab, keeping one margin between it
            // and the label and two at the far end.
            this.cbx_preset.Width = ti.tabsheet.ClientRectangle.Width-cbx_preset.Left-2*Ver_sep;
            // Matching heights keeps the label and combo box on one row.
            lbl_preset.Height = cbx_preset.Height;


            opt_tree.Left=0;
			// The tree starts under the combo box with a margin on each side and fills the rest of
			// the tab.
			opt_tree.Top=cbx_preset.Height+2*Ver_sep;                    
			opt_tree.Width=ti.tabsheet.ClientRectangle.Width;            
			opt_tree.Height=ti.tabsheet.ClientRectangle.Height-opt_tree.Top;

            ti.tabsheet.Controls.Add(this.cbx_preset);
            ti.tabsheet.Controls.Add(lbl_preset);
			ti.tabsheet.Controls.Add(opt_tree);

            // Rows must exist before buildTree and before any preset can target them by name.
            this.ProcessOptions(OptionsStage.Writing);

            opt_tree.confColWidths(3, 4);
			opt_tree.buildTree();
            #endregion

            // The handler writes into tree rows by name, so it is hooked up only once the tree is
            // built.
            this.cbx_preset.SelectedIndexChanged += new EventHandler(this.cbxPreset_SelectedIndexChanged);
            // The options are on this plugin's own tab, so no rows go to the settings tree.
            return null;
        }

        /// <summary>
        /// Applies a preset to the tree only; the config itself changes when ReadConfig runs its
        /// Reading pass.
        /// </summary>
        private void cbxPreset_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing first stops keys from an earlier preset leaking into this one.
            this.preset_values.Clear();
            // Combo indexes map to presets in the order the items were added; an index with no
            // case, such as -1, leaves the map empty so the Preset pass changes nothing.
            switch (this.cbx_preset.SelectedIndex)
            {
                case 0:
                    this.Preset1();
                    break;
                case 1:
                    this.Preset2();
                    break;
                case 2:
                    this.Preset3();
                    break;
                case 3:
                    this.Preset4();
                    break;
                case 4:
                    this.Preset5();
                    break;
                case 5:
                    this.Preset6();
                    break;
            }
            this.ProcessOptions(OptionsStage.Preset);
        }

        /// <summary>
        /// The single source of rows and their order for all three passes, so adding a setting here
        /// makes it show, load from presets and save.
        /// </summary>
        private void ProcessOptions(OptionsStage stage)
        {
            // Headers and rows repeat captions such as text_color under different keys, since
            // incoming and outgoing settings share labels.
            OptionElem(stage, OptType.Sector, null, "total");
            OptionElem(stage, OptType.Integer, "newchat_font_size", "font_size");
            OptionElem(stage, OptType.Boolean, "newchat_use_smiles", "use_smiley");
            OptionElem(stage, OptType.Boolean, "newchat_concat_mess", "concat_mess");
            OptionElem(stage, OptType.Boolean, "newchat_show_nick", "show_nick");
            OptionElem(stage, OptType.Color, "newchat_text_color", "text_color");
            OptionElem(stage, OptType.Color, "newchat_info_color", "info_color");
            OptionElem(stage, OptType.Color, "newchat_sys_req_color", "sys_req_color");
            OptionElem(stage, OptType.Color, "newchat_sel_color", "sel_color");
            
            OptionElem(stage, OptType.Boolean, "newchat_use_delim", "use_delim");
            OptionElem(stage, OptType.Color, "newchat_delim_color", "delim_color");
            OptionElem(stage, OptType.Boolean, "newchat_sel_message", "sel_message");

            OptionElem(stage, OptType.Sector, null, "incoming_opt");
            OptionElem(stage, OptType.Color, "newchat_inc_time_color", "time_color");
            OptionElem(stage, OptType.Color, "newchat_inc_text_color", "text_color");
            OptionElem(stage, OptType.Color, "newchat_inc_back_color", "back_color");
            OptionElem(stage, OptType.Color, "newchat_inc_hback_color", "history_back");

            OptionElem(stage, OptType.Sector, null, "outgouing_opt");
            OptionElem(stage, OptType.Color, "newchat_out_time_color", "time_color");
            OptionElem(stage, OptType.Color, "newchat_out_text_color", "text_color");
            OptionElem(stage, OptType.Color, "newchat_out_back_color", "back_color");
            OptionElem(stage, OptType.Color, "newchat_out_hback_color", "history_back");
        }

        /// <summary>
        /// Sets every option except newchat_sel_message, with the same values
        /// SetDefaultConfigValues writes, so it restores the defaults for those keys.
        /// </summary>
        private void Preset1()
        {
            this.preset_values["newchat_font_size"]= "9";
            this.preset_values["newchat_concat_mess"]= "True";
            this.preset_values["newchat_use_smiles"]= "True";
            this.preset_values["newchat_use_delim"]= "True";
            this.preset_values["newchat_show_nick"]= "False";
            this.preset_values["newchat_text_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_sel_color"]= Color.Aqua.ToArgb().ToString();
            this.preset_values["newchat_inc_time_color"]= Color.Gray.ToArgb().ToString();
            this.preset_values["newchat_inc_text_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_inc_back_color"]= 15138526.ToString();
            this.preset_values["newchat_inc_hback_color"]= 14737663.ToString();
            this.preset_values["newchat_out_time_color"]= Color.Gray.ToArgb().ToString();
            this.preset_values["newchat_out_text_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_out_back_color"]= 15921906.ToString();
            this.preset_values["newchat_out_hback_color"]= 13684975.ToString();
            this.preset_values["newchat_info_color"]= 13684991.ToString();
            this.preset_values["newchat_sys_req_color"]= 16761024.ToString();
            this.preset_values["newchat_delim_color"]= Color.Gray.ToArgb().ToString();
        }

        /// <summary>
        /// Like Preset1 it sets all keys but newchat_sel_message; this one turns off message
        /// joining, smileys and delimiters and shows nicks.
        /// </summary>
        private void Preset2()
        {
            //black and white
            this.preset_values["newchat_font_size"]= "9";
            this.preset_values["newchat_concat_mess"]= "False";
            this.preset_values["newchat_use_smiles"]= "False";
            this.preset_values["newchat_use_delim"]= "False";
            this.preset_values["newchat_show_nick"]= "True";
            this.preset_values["newchat_text_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_sel_color"]= Color.Aqua.ToArgb().ToString();
            this.preset_values["newchat_inc_time_color"]= Color.Blue.ToArgb().ToString();
            this.preset_values["newchat_inc_text_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_inc_back_color"]= Color.White.ToArgb().ToString();
            this.preset_values["newchat_inc_hback_color"]= 15790320.ToString();
            this.preset_values["newchat_out_time_color"]= Color.Blue.ToArgb().ToString();
            this.preset_values["newchat_out_text_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_out_back_color"]= Color.White.ToArgb().ToString();
            this.preset_values["newchat_out_hback_color"]= 15790320.ToString();
            this.preset_values["newchat_info_color"]= Color.White.ToArgb().ToString();
            this.preset_values["newchat_sys_req_color"]= Color.White.ToArgb().ToString();
            this.preset_values["newchat_delim_color"]= Color.Gray.ToArgb().ToString();
        }

        /// <summary>
        /// Same key set as the other presets; only the values differ.
        /// </summary>
        private void Preset3()
        {
            //green
            this.preset_values["newchat_font_size"]= "9";
            this.preset_values["newchat_concat_mess"]= "True";
            this.preset_values["newchat_use_smiles"]= "False";
            this.preset_values["newchat_use_delim"]= "True";
            this.preset_values["newchat_show_nick"]= "True";
            this.preset_values["newchat_text_color"]= Color.LightGreen.ToArgb().ToString();
            this.preset_values["newchat_sel_color"]= Color.DarkGreen.ToArgb().ToString();
            this.preset_values["newchat_inc_time_color"]= Color.Green.ToArgb().ToString();
            this.preset_values["newchat_inc_text_color"]= Color.LightGreen.ToArgb().ToString();
            this.preset_values["newchat_inc_back_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_inc_hback_color"]= 2105376.ToString();
            this.preset_values["newchat_out_time_color"]= Color.Green.ToArgb().ToString();
            this.preset_values["newchat_out_text_color"]= Color.LightGreen.ToArgb().ToString();
            this.preset_values["newchat_out_back_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_out_hback_color"]= 2105376.ToString();
            this.preset_values["newchat_info_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_sys_req_color"]= Color.Black.ToArgb().ToString();
            this.preset_values["newchat_delim_color"]= Color.LightGreen.ToArgb().ToString();
        }

        /// <summary>
        /// Same key set as the other presets; selection colour is gray and both history backgrounds
        /// equal the normal ones.
        /// </summary>
        private void Preset4()
        {
            //high contrast
            preset_values["newchat_font_size"]= "9";
            preset_values["newchat_concat_mess"]= "True";
            preset_values["newchat_use_smiles"]= "True";
            preset_values["newchat_use_delim"]= "True";
            preset_values["newchat_show_nick"]= "True";
            preset_values["newchat_text_color"]= Color.Black.ToArgb().ToString();
            preset_values["newchat_sel_color"]= Color.Gray.ToArgb().ToString();
            preset_values["newchat_inc_time_color"]= Color.Black.ToArgb().ToString();
            preset_values["newchat_inc_text_color"]= Color.Black.ToArgb().ToString();
            preset_values["newchat_inc_back_color"]= Color.White.ToArgb().ToString();
            preset_values["newchat_inc_hback_color"]= Color.White.ToArgb().ToString();
            preset_values["newchat_out_time_color"]= Color.Black.ToArgb().ToString();
            preset_values["newchat_out_text_color"]= Color.Black.ToArgb().ToString();
            preset_values["newchat_out_back_color"]= Color.White.ToArgb().ToString();
            preset_values["newchat_out_hback_color"]= Color.White.ToArgb().ToString();
            preset_values["newchat_info_color"]= Color.White.ToArgb().ToString();
            preset_values["newchat_sys_req_color"]= Color.White.ToArgb().ToString();
            preset_values["newchat_delim_color"]= Color.Black.ToArgb().ToString();
        }

        /// <summary>
        /// Same key set as the other presets; history backgrounds equal the normal backgrounds here
        /// too.
        /// </summary>
        private void Preset5()
        {
            //borland
            preset_values["newchat_font_size"]= "9";
            preset_values["newchat_concat_mess"]= "True";
            preset_values["newchat_use_smiles"]= "False";
            preset_values["newchat_use_delim"]= "True";
            preset_values["newchat_show_nick"]= "True";
            preset_values["newchat_text_color"]= Color.Yellow.ToArgb().ToString();
            preset_values["newchat_sel_color"]= Color.Blue.ToArgb().ToString();
            preset_values["newchat_inc_time_color"]= Color.White.ToArgb().ToString();
            preset_values["newchat_inc_text_color"]= Color.Yellow.ToArgb().ToString();
            preset_values["newchat_inc_back_color"]= Color.DarkBlue.ToArgb().ToString();
            preset_values["newchat_inc_hback_color"]= Color.DarkBlue.ToArgb().ToString();
            preset_values["newchat_out_time_color"]= Color.White.ToArgb().ToString();
            preset_values["newchat_out_text_color"]= Color.Yellow.ToArgb().ToString();
            preset_values["newchat_out_back_color"]= Color.DarkBlue.ToArgb().ToString();
            preset_values["newchat_out_hback_color"]= Color.DarkBlue.ToArgb().ToString();
            preset_values["newchat_info_color"]= Color.DarkBlue.ToArgb().ToString();
            preset_values["newchat_sys_req_color"]= Color.DarkBlue.ToArgb().ToString();
            preset_values["newchat_delim_color"]= Color.Gray.ToArgb().ToString();
        }

        /// <summary>
        /// Same key set as the other presets, with most colours given as raw signed ARGB integers
        /// rather than named colours.
        /// </summary>
        private void Preset6()
        {
            //Sands
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "True";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "False";
            preset_values["newchat_text_color"] = Color.Black.ToArgb().ToString();
            // Negative numbers here already have their top byte set, so the alpha OR in the Preset
            // pass leaves them as written.
            preset_values["newchat_sel_color"] = (-2500352).ToString();
            preset_values["newchat_inc_time_color"] = (-8355840).ToString();
            preset_values["newchat_inc_text_color"] = Color.Black.ToArgb().ToString();
            preset_values["newchat_inc_back_color"] = (-1118034).ToString();
            preset_values["newchat_inc_hback_color"] = (-527141).ToString();
            preset_values["newchat_out_time_color"] = (-8355840).ToString();
            preset_values["newchat_out_text_color"] = Color.Black.ToArgb().ToString();
            preset_values["newchat_out_back_color"] = (-1315438).ToString();
            preset_values["newchat_out_hback_color"] = (-329510).ToString();
            preset_values["newchat_info_color"] = Color.White.ToArgb().ToString();
            preset_values["newchat_sys_req_color"] = Color.White.ToArgb().ToString();
            preset_values["newchat_delim_color"] = (-4015587).ToString();

        }

        #endregion


    }
}
