/*
 * A Windows Forms window that shows still pictures and plays animations, with the loader chosen
 * from the file's extension. Files come from the command line, the Open dialog on the menu or
 * toolbar, drag and drop, Replay and Play, and all of them reach open_media. open_media either
 * copies decoded pixels into a bitmap and sizes the window around it, or starts a player's run
 * method on backgroundThread. The UI thread and that player share stop_playback and
 * pause_playback. Open, Replay and drag and drop set stop_playback and poll until the old thread
 * ends before opening, and open_media clears both flags first. Player threads hand frames and icon
 * changes back through show_frame and set_play_button, which post to the UI thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;

public class View : Form
{
    /// <summary>
    /// Starts as a 320 by 200 noise picture and is replaced by a new bitmap each time a still image
    /// loads. The picture box shows it until a newer image or a video frame takes its place, and
    /// then it is disposed.
    /// </summary>
    public Bitmap bimage = new Bitmap(320,200);
    public PictureBox pictureBox;
    /// <summary>
    /// Set from the UI thread by the menu, toolbar, drag and drop and close handlers. They are
    /// public, and the form itself is passed to each player's init. open_media clears both before a
    /// file is opened.
    /// </summary>
    public bool stop_playback = false, pause_playback = false;
    /// <summary>
    /// Stays null until the first animation starts, and keeps pointing at the last player after
    /// that player ends. This is how Play tells a finished player, which it replays, from no player
    /// at all, where it does nothing.
    /// </summary>
    Thread backgroundThread;

    /// <summary>
    /// Filled by open_media from the loader that last succeeded, and read only by the Information
    /// box. info_time is a load time in milliseconds taken from the Stopwatch.
    /// </summary>
    public int info_w, info_h, info_d;
    public string info_comp = "", info_type="";
    public int info_frames, info_fps;
    long info_time;

    public const string prog_name = "Melrefen Viewer";
    const string prog_desc = "File Viewer";
    const string prog_author = "by quatatra";
    const string prog_version = "0.8d (03/08/2025)";
    public const string prog_url = "https://quatatra.co.uk";
    /// <summary>
    /// Null until a file is given on the command line or chosen. It is assigned before open_media
    /// runs, so it can name a file that did not load. Replay, Play and Information test it for
    /// null.
    /// </summary>
    string current_file;

    MenuStrip menuStrip1 = new MenuStrip();
    ToolStripMenuItem fileToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem openToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem infoToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem quitToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem controlToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem replayToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem pauseToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem stopToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem helpToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem aboutToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem editToolStripMenuItem = new ToolStripMenuItem();
    ToolStripMenuItem copyToolStripMenuItem = new ToolStripMenuItem();

    ToolStrip toolStrip = new ToolStrip();
    /// <summary>
    /// The constructor fills slots 0 to 3: 0 Open, 1 Play/Pause, 2 Stop and 3 the web-page button.
    /// Slot 1 is the one whose image is swapped between the play and pause icons.
    /// </summary>
    ToolStripButton[] barItem = new ToolStripButton[20];
    /// <summary>
    /// Indexed in the order of icon_names in the constructor: 0 open, 1 pause, 2 play, 3 stop, and
    /// 4 and 5 the two web-page icons. The Play/Pause button shows 1 while a player runs and 2 when
    /// it is paused or stopped.
    /// </summary>
    Bitmap[] myBitmap = new Bitmap[6];

    /// <summary>
    /// One Stopwatch is reused for every still-image load in the order Reset, Start, the loader's
    /// load call, Stop. So info_time covers the decode only, not the copy into the bitmap.
    /// </summary>
    System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
    public View(string myfile)
    {
	this.Text = prog_name + " " + prog_version;
	this.Text += " " + prog_author;
	this.Text += " [" + prog_url + "]";
        this.FormClosed += new FormClosedEventHandler(Form1Close);

	this.Resize += new EventHandler(Form1Resize);

        this.AllowDrop = true;
        this.DragEnter += new DragEventHandler(Form1_DragEnter);
        this.DragDrop += new DragEventHandler(Form1_DragDrop);

        // make a noise picture
        for (int h=0;h<bimage.Height;h++) {
            for (int w=0;w<bimage.Width;w++) {
                // r.Next(10) returns 0 to 9, so only 6, 7, 8 and 9 give black. That makes about
                // 40% of the 64,000 pixels black and 60% white.
                if (r.Next(10) > 5) {
                    bimage.SetPixel(w, h, Color.Black);
                } else {
                    bimage.SetPixel(w, h, Color.White);
                }
            }
        }

        // The picture box is sized to the image and does not stretch it. open_media resizes it to
        // each file's width and height.
        pictureBox = new PictureBox();
        pictureBox.Image = bimage;
        pictureBox.Size = bimage.Size;
        pictureBox.Top = ((ClientSize.Height+25) - pictureBox.Height) >> 1;
        pictureBox.Left = (ClientSize.Width - pictureBox.Width) >> 1;
        this.menuStrip1.Items.AddRange(new ToolStripItem[] {
        	this.fileToolStripMenuItem, this.editToolStripMenuItem, this.controlToolStripMenuItem, this.helpToolStripMenuItem});
        this.menuStrip1.Location = new System.Drawing.Point(0, 0);
        this.menuStrip1.Name = "menuStrip1";
        this.menuStrip1.Text = "menuStrip1";

        this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
       		this.openToolStripMenuItem, this.infoToolStripMenuItem, this.quitToolStripMenuItem});
        this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
        this.fileToolStripMenuItem.Text = "&File";

        this.openToolStripMenuItem.Name = "openToolStripMenuItem";
        this.openToolStripMenuItem.Text = "Open...";
        this.openToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.O;
        // All menu items share actionPerformed, which tells them apart by their Text, so the
        // caption strings here also serve as command names.
        this.openToolStripMenuItem.Click += new System.EventHandler(this.actionPerformed);

        this.infoToolStripMenuItem.Name = "infoToolStripMenuItem";
        this.infoToolStripMenuItem.Text = "Information";
        this.infoToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.I;
        this.infoToolStripMenuItem.Click += new System.EventHandler(this.actionPerformed);

        this.quitToolStripMenuItem.Name = "quitToolStripMenuItem";
        this.quitToolStripMenuItem.Text = "Quit";
        this.quitToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Q;
        this.quitToolStripMenuItem.Click += new System.EventHandler(this.actionPerformed);

        this.editToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
       		this.copyToolStripMenuItem});
        this.editToolStripMenuItem.Name = "editToolStripMenuItem";
        this.editToolStripMenuItem.Text = "&Edit";

        this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
        this.copyToolStripMenuItem.Text = "Copy";
        this.copyToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.C;
        this.copyToolStripMenuItem.Click += new System.EventHandler(this.actionPerformed);

        this.controlToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
       		this.replayToolStripMenuItem, this.pauseToolStripMenuItem, this.stopToolStripMenuItem});
        this.controlToolStripMenuItem.Name = "controlToolStripMenuItem";
        this.controlToolStripMenuItem.Text = "&Controls";

        this.replayToolStripMenuItem.Name = "replayToolStripMenuItem";
        this.replayToolStripMenuItem.Text = "Replay";
        this.replayToolStripMenuItem.Click += new System.EventHandler(this.actionPerformed);

        this.pauseToolStripMenuItem.Name = "pauseToolStripMenuItem";
        this.pauseToolStripMenuItem.Text = "Pause";
        this.pauseToolStripMenuItem.Click += new System.EventHandler(this.actionPerformed);

        this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
        this.stopToolStripMenuItem.Text = "Stop";
        this.stopToolStripMenuItem.Click += new System.EventHandler(this.actionPerformed);

        this.helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
       		this.aboutToolStripMenuItem});
        this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
        this.helpToolStripMenuItem.Text = "&Help";

        this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
        // The caption Homepage is what actionPerformed matches on, not the item's Name.
        this.aboutToolStripMenuItem.Text = "Homepage";
        this.aboutToolStripMenuItem.Click += new System.EventHandler(this.actionPerformed);

	Assembly myAssembly = Assembly.GetExecutingAssembly();
	int i=0;
	// The position of each name fixes its index in myBitmap, which the toolbar setup and the
	// play/pause swaps rely on. Reordering this list changes which icon each button shows.
	string[] icon_names = {"open", "pause", "play", "stop", "pound", "coin"};
        foreach (string btn in icon_names) {
           if (btn!="") {
                Console.WriteLine("Button:{0}",btn);
                // Resources are looked up as "Melrefen_Viewer.gifs.<name>.gif". An empty name skips
                // loading but still advances the index.
                Stream myStream = myAssembly.GetManifestResourceStream("Melrefen_Viewer.gifs."+btn+".gif");
		myBitmap[i] = new Bitmap(myStream);
            }
            i++;
        }


        // The position in this list becomes the barItem index. Later code relies on Play being
        // index 1.
        string[] buttons = {
        	"Open",
		"Play",
		"Stop",
		"Coin"
        };

	i = 0;
	foreach (string btn in buttons) {
		barItem[i] = new ToolStripButton();

		// r.Next(2) gives 0 or 1 with even odds. A 0 makes the button named Coin with icon 5, and
		// a 1 makes it Pound with icon 4. actionButton switches on that Name to pick the web page
		// it opens.
		if (btn == "Coin") {
                    barItem[i].Alignment = ToolStripItemAlignment.Right;
                    if (r.Next(2)==0) {
                        barItem[i].Image = myBitmap[5];
                        barItem[i].Name = "Coin";
                        barItem[i].ToolTipText = "Earn Free Bitcoin at Cointiply!";
                    } else {
                        barItem[i].Image = myBitmap[4];
                        barItem[i].Name = "Pound";
                        barItem[i].ToolTipText = "Save money shopping online with TopCashback!";
		    }
	    } else {
            	if (btn == "Open") {
 		    barItem[i].Image = myBitmap[0];
                }
            	if (btn == "Play") {
 		    barItem[i].Image = myBitmap[2];
                }
            	if (btn == "Stop") {
 		    barItem[i].Image = myBitmap[3];
                }
		    barItem[i].ToolTipText = btn;
		    barItem[i].Name = btn;
	    }
            barItem[i].Click += new System.EventHandler(this.actionButton);
            toolStrip.ShowItemToolTips = true;
	    toolStrip.Items.Add(barItem[i]);
	    i++;
        }
        // Set after the loop because the loop gave this button the plain tooltip Play.
        barItem[1].ToolTipText = "Play / Pause";

        // Places the picture just under the menu and toolbar; pb_centre re-centres it on Resize
        // and after each load.
        pictureBox.Top = toolStrip.Height;
        pictureBox.Top += menuStrip1.Height;

        // The 30 extra pixels of width leave a 15-pixel margin on each side once centred, and 8
        // pixels of height sit below the picture. For the 320 by 200 noise picture with, say, a
        // 24-pixel menu and a 25-pixel toolbar, the client area becomes 350 by 257.
        this.ClientSize = new Size( pictureBox.Width+30,
        			    pictureBox.Height+menuStrip1.Height+toolStrip.Height+8);
        this.Controls.Add(pictureBox);
        this.Controls.Add(toolStrip);
        this.Controls.Add(menuStrip1);
        // Main passes an empty string when there is no argument. No player is running yet, so the
        // file opens without the stop-and-wait step that the other open paths use.
        if (myfile!="") {
        	current_file = myfile;
        	open_media(myfile);
	}
    }

    private void Form1_DragEnter(object sender, DragEventArgs e)
    {
        // Without setting Effect the cursor shows no-drop and DragDrop is not raised, so only file
        // drops are accepted.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
            e.Effect = DragDropEffects.Copy;
        }
    }

    private void Form1_DragDrop(object sender, DragEventArgs e)
    {
        // Dropped files are tried in order. The loop stops at the first one that opens, so later
        // files are ignored. A running player is stopped and waited for first, as Open does.
        stop_playback = true;
        // stop_playback is left set here, and open_media clears it before trying each file. The
        // do-while sleeps at least once, even if the thread has already ended.
        if (backgroundThread!=null) {
            do { Thread.Sleep(500); } while (backgroundThread.IsAlive);
        }
        // A file drop carries an array of full paths.
        foreach (string f in (string[])e.Data.GetData(DataFormats.FileDrop)) {
            Console.WriteLine("Loading: {0}", f);
            if (f!="") {
                current_file = f;
                if (open_media(current_file)==true)
                    return;
            }
        }
    }

    public void Form1Resize(object sender, System.EventArgs e)
    {
        pb_centre();
    }

    public void pb_centre()
    {
        // When maximized, the whole window size is used; otherwise the client area is. The menu
        // and toolbar heights are added to the free height before halving. Example: a 350 by 257
        // client area, 24-pixel menu, 25-pixel toolbar and 320 by 200 picture give Top =
        // (257+24+25-200)>>1 = 53, just below the 49 pixels of bars, and Left = (350-320)>>1 = 15.
        if (WindowState == FormWindowState.Maximized) {
	        pictureBox.Top = (Height+toolStrip.Height+menuStrip1.Height - pictureBox.Height)>>1;
	        pictureBox.Left = (Width - pictureBox.Width)>>1;
	} else {
	        pictureBox.Top = (ClientSize.Height+toolStrip.Height+menuStrip1.Height - pictureBox.Height)>>1;
	        pictureBox.Left = (ClientSize.Width - pictureBox.Width)>>1;
	}
    }

    public void actionButton(object sender, System.EventArgs e)
    {
        // Dispatches on Name, not Text. The web-page button's Name is chosen at startup, and the
        // other buttons use their captions as names.
        string cmd = (sender as ToolStripButton).Name;
        Console.WriteLine("Command: {0}",cmd);
	switch (cmd) {
	    case "Open":
		using (OpenFileDialog openFileDialog = new OpenFileDialog()) {
                    // The scr branch of open_media can only be reached through All files, since no
                    // named filter lists that extension.
                    openFileDialog.Filter = "Amiga ILBM (*.iff;*.anim)|*.iff;*.anim|" +
                    			    "Melrefen (*.pic;*.cvi;*.cvc)|*.pic;*.cvi;*.cvc|" +
                    			    "Video (*.avi;*.flc;*.fli)|*.avi;*.fli;*.flc|" +
                    			    "QOI (*.qoi)|*.qoi|All files (*.*)|*.*";
                    openFileDialog.FilterIndex = 0;
                    openFileDialog.RestoreDirectory = true;

                    if (openFileDialog.ShowDialog() == DialogResult.OK) {
                        // The old player must be gone before open_media replaces backgroundThread.
                        // So stop_playback is raised, the thread is polled every 500 ms until it
                        // ends, and then the flag is lowered. The UI thread blocks while it waits.
                        stop_playback = true;
                        if (backgroundThread!=null) {
                            do { Thread.Sleep(500); } while (backgroundThread.IsAlive);
                        }
                        stop_playback = false;
                        //Get the path of specified file
                        current_file = openFileDialog.FileName;
                        open_media(current_file);
                    }
                }
		break;
	    case "Play":
		// There are three cases. A live player has its pause toggled, and the icon shows the
		// action the button now offers. A finished player's file is opened again. With no player
		// yet, nothing happens.
		if (backgroundThread != null) {
		    if (backgroundThread.IsAlive) {
		        if (pause_playback==false) {
				pause_playback = true;
		        	barItem[1].Image = myBitmap[2];  // since becomes paused
		        } else {
				pause_playback = false;
		        	barItem[1].Image = myBitmap[1];  // since becomes unpaused
		    	}
		    } else {
		        if (current_file!=null)
	                    open_media(current_file);
		    }
		}
		break;
	    case "Stop":
		// Only raises the flag and does not wait, so the player thread ends on its own. The button
		// shows play, and a later Play click replays the file once the thread has ended.
		stop_playback = true;
		barItem[1].Image = myBitmap[2];
		break;
	    case "Coin":
		openwebpage("https://cointiply.com/r/REFERRAL_CODE");
		break;
	    case "Pound":
		openwebpage("https://www.topcashback.co.uk/ref/quatatra");
		break;
	}
    }

    private bool openwebpage(string myurl)
    {
      try {
      	using System.Diagnostics.Process process = new System.Diagnostics.Process();
      	// UseShellExecute lets the shell open the URL in the default browser instead of starting
      	// it as a program. Any exception makes the method return false.
      	process.StartInfo.UseShellExecute = true;
      	process.StartInfo.FileName = myurl;
      	process.Start();
      } catch {
      	return false;
      }
      return true;
    }

    public void actionPerformed(object sender, System.EventArgs e)
    {
        // Dispatch is on the caption, so changing a menu Text without changing the matching case
        // sends the click to default.
        string cmd = (sender as ToolStripMenuItem).Text;
	switch (cmd) {
	    case "Copy":
		// Copies whatever the picture box holds now: the last still image, the newest video frame,
		// or the startup noise.
		Clipboard.SetImage(pictureBox.Image);
		break;
	    case "Information":
	    	string msg = "No file loaded!";
	    	if (current_file != null) {
		        string[] mystr = new string[3];
			// Example: a 320 by 200 picture of depth 8 reads "320 x 200 x 8", followed by the type
			// and compression lines.
			mystr[0] = info_w.ToString()+" x "+info_h.ToString()+" x "+info_d.ToString();
			mystr[1] = info_type;
			mystr[2] = info_comp;
			msg = mystr[0]+"\n"+mystr[1]+"\n"+mystr[2];
			// Time Taken is in milliseconds. The frame count and rate appear only when positive,
			// and the loaders in open_media set both to zero.
			if (info_time>0)
				msg += "\nTime Taken: " + info_time.ToString();
			if (info_frames>0) {
				msg += "\n"+info_frames.ToString()+" frames @ "+info_fps.ToString()+" fps";
			}
	    	}
		MessageBox.Show(msg, "About");
		break;
	    case "Quit":
		// Waits with 100 ms polls before closing. Close then raises FormClosed, where Form1Close
		// finds the thread already ended.
		stop_playback = true;
		if (backgroundThread!=null) {
		    do { Thread.Sleep(100); } while(backgroundThread.IsAlive);
	    	}
		this.Close();
		break;
	    case "Replay":
		// Uses the same stop-and-wait as Open, then loads the current file again from the start,
		// whether it is a still image or an animation.
		stop_playback = true;
		if (backgroundThread!=null) {
		    do { Thread.Sleep(500); } while(backgroundThread.IsAlive);
	    	}
		stop_playback = false;
		if (current_file != null)
	            open_media(current_file);
		break;
	    case "Open":
	    case "Open...":
		Console.WriteLine("Open...");
		using (OpenFileDialog openFileDialog = new OpenFileDialog()) {
                    openFileDialog.Filter = "Amiga ILBM (*.iff;*.anim)|*.iff;*.anim|" +
                    			    "Melrefen (*.pic;*.cvi;*.cvc)|*.pic;*.cvi;*.cvc|" +
                    			    "Video (*.avi;*.flc;*.fli)|*.avi;*.fli;*.flc|" +
                    			    "QOI (*.qoi)|*.qoi|All files (*.*)|*.*";
                    openFileDialog.FilterIndex = 0;
                    openFileDialog.RestoreDirectory = true;

                    if (openFileDialog.ShowDialog() == DialogResult.OK) {
                        stop_playback = true;
                        if (backgroundThread!=null) {
                            do { Thread.Sleep(500); } while (backgroundThread.IsAlive);
                        }
                        stop_playback = false;
                        //Get the path of specified file
                        current_file = openFileDialog.FileName;
                        open_media(current_file);
                    }

                }
                break;
	    case "Pause":
		// Toggles only the flag; unlike the toolbar Play button, it leaves the button icon as it
		// is.
		if (backgroundThread != null) {
		    if (backgroundThread.IsAlive) {
		        if (pause_playback==false) {
				pause_playback = true;
		        } else {
				pause_playback = false;
		        }
		    }
		}
		break;
	    case "Stop":
		// Sets the flag without waiting and without changing the button icon.
		stop_playback = true;
		break;
	    case "Homepage":
		openwebpage(prog_url);
		break;
	    default:
		Console.WriteLine("Menu Error!");
		break;
	}
    }

    /// <summary>
    /// Picks a loader from the extension and returns true only if that loader accepted the file.
    /// Still images are converted and shown here, and animations get a new background thread. The
    /// caller must make sure any previous player has ended, because backgroundThread is
    /// overwritten. On failure the picture, window size and info fields stay as they were.
    /// </summary>
    public bool open_media(string full)
    {
        bool retval = false;

        if (full!="") {
            // Both flags start cleared so the new player runs unpaused. A stop left over from drag
            // and drop or from a finished player therefore does not end it at once.
            pause_playback = false;
            stop_playback = false;

	    // Example: "C:\pics\Demo.IFF" gives "iff". With no dot, LastIndexOf returns -1 and the
	    // whole path, lowercased, is compared, which matches no branch.
	    int ext = full.LastIndexOf(".");
	    string file_ext = full.Substring(ext+1).ToLower();
	    Console.WriteLine("Extension: {0}",file_ext);

            // A file cut short makes its loader's reads throw; it then fails like any other file.
            try {
            if (file_ext.Equals("pic")) {
                timer.Reset();
                timer.Start();
                Cypic pic = new Cypic();
                bool pic_load = pic.load(full);
                timer.Stop();
                if (pic_load==true) {
                    // Each rgb entry is passed to Color.FromArgb as a packed ARGB value, read in
                    // row order with a running offset. For a 320 by 200 picture the offsets run
                    // from 0 to 63,999.
                    bimage = new Bitmap(pic.bmhd_w,pic.bmhd_h);
		    int my_offset = 0;
                    for (int y=0;y<pic.bmhd_h;y++) {
                        for (int x=0;x<pic.bmhd_w;x++) {
                            bimage.SetPixel(x,y,Color.FromArgb(pic.rgb[my_offset]));
                            my_offset++;
                        }
                    }
                    retval = true;
		    info_w = pic.bmhd_w;
		    info_h = pic.bmhd_h;
		    info_d = pic.bmhd_d;
		    info_type = Cypic.bmhd_type;
		    info_comp = Cypic.bmhd_comp;
		    info_frames = 0;
		    info_fps = 0;
		    info_time = timer.ElapsedMilliseconds;
                }
            }
            if (file_ext.Equals("qoi")) {
                Qoi qoi = new Qoi();
                timer.Reset();
                timer.Start();
                bool qoi_load = qoi.load(full);
                timer.Stop();
                if (qoi_load==true) {
                    bimage = new Bitmap(qoi.bmhd_w,qoi.bmhd_h);
                    Rectangle rect = new Rectangle(0, 0, qoi.bmhd_w, qoi.bmhd_h);
                    // A new Bitmap(w,h) is 32-bit ARGB, so each row is exactly w*4 bytes with no
                    // padding. The rgb.Length elements are copied into the locked rows in one
                    // block, so they must already be in that memory layout: blue, green, red,
                    // alpha on little-endian machines.
                    BitmapData bitmapData = bimage.LockBits(rect, ImageLockMode.ReadWrite, bimage.PixelFormat);
                    IntPtr pNative = bitmapData.Scan0;
                    System.Runtime.InteropServices.Marshal.Copy(qoi.rgb, 0, pNative, qoi.rgb.Length);
                    bimage.UnlockBits(bitmapData);
                    retval = true;
		    info_w = qoi.bmhd_w;
		    info_h = qoi.bmhd_h;
		    info_d = qoi.bmhd_d;
		    info_type = Qoi.bmhd_type;
		    info_comp = qoi.bmhd_comp_txt;
		    info_frames = 0;
		    info_fps = 0;
		    info_time = timer.ElapsedMilliseconds;
                }
            }
            if (file_ext.Equals("scr")) {
                Spectrum scr = new Spectrum();
                timer.Reset();
                timer.Start();
                bool scr_load = scr.load(full);
                timer.Stop();
                if (scr_load==true) {
                    // Format32bppRgb ignores the fourth byte, so the copied pixels come out
                    // opaque. Width and height are static on Spectrum, so they are the same for
                    // every file.
                    bimage = new Bitmap(Spectrum.bmhd_w,Spectrum.bmhd_h,PixelFormat.Format32bppRgb);
                    Rectangle rect = new Rectangle(0, 0, Spectrum.bmhd_w, Spectrum.bmhd_h);
                    BitmapData bitmapData = bimage.LockBits(rect, ImageLockMode.ReadWrite, bimage.PixelFormat);
                    IntPtr pNative = bitmapData.Scan0;
                    System.Runtime.InteropServices.Marshal.Copy(scr.rgb, 0, pNative, scr.rgb.Length);
                    bimage.UnlockBits(bitmapData);
                    retval = true;
		    info_w = Spectrum.bmhd_w;
		    info_h = Spectrum.bmhd_h;
		    info_d = Spectrum.bmhd_d;
		    info_type = Spectrum.bmhd_type;
		    info_comp = Spectrum.bmhd_comp_txt;
		    info_frames = 0;
		    info_fps = 0;
		    info_time = timer.ElapsedMilliseconds;
                }
            }
            if (file_ext.Equals("cvi")) {
                Cvd1 cvi = new Cvd1();
                timer.Reset();
                timer.Start();
                bool cvi_load = cvi.load(full);
                timer.Stop();
                if (cvi_load==true) {
	                Console.WriteLine("Loaded CVI... {0},{1}",cvi.bmhd_w,cvi.bmhd_h);
                    // Uses the same per-pixel path as pic.
                    bimage = new Bitmap(cvi.bmhd_w,cvi.bmhd_h);
                    int n = 0;
                    for (int y=0;y<cvi.bmhd_h;y++) {
                        for (int x=0;x<cvi.bmhd_w;x++) {
                            bimage.SetPixel(x,y,Color.FromArgb(cvi.rgb[n]));
                            n++;
                        }
                    }
                    retval = true;
		    info_w = cvi.bmhd_w;
		    info_h = cvi.bmhd_h;
		    info_d = cvi.bmhd_d;
		    info_type = Cvd1.bmhd_type;
		    info_comp = cvi.bmhd_comp;
		    info_frames = 0;
		    info_fps = 0;
		    info_time = timer.ElapsedMilliseconds;
                }
            }
            if (file_ext.Equals("iff")) {
                Iff pic = new Iff();
                timer.Reset();
                timer.Start();
                bool pic_load = pic.load(full);
                timer.Stop();
                if (pic_load==true) {
	                Console.WriteLine("Loaded IFF... {0},{1}",pic.bmhd_w,pic.bmhd_h);
                    bimage = new Bitmap(pic.bmhd_w,pic.bmhd_h);
                    Rectangle rect = new Rectangle(0, 0, pic.bmhd_w, pic.bmhd_h);
                    BitmapData bitmapData = bimage.LockBits(rect, ImageLockMode.ReadWrite, bimage.PixelFormat);
                    IntPtr pNative = bitmapData.Scan0;
                    System.Runtime.InteropServices.Marshal.Copy(pic.rgb, 0, pNative, pic.rgb.Length);
                    bimage.UnlockBits(bitmapData);
                    retval = true;
		    info_w = pic.bmhd_w;
		    info_h = pic.bmhd_h;
		    info_d = pic.bmhd_d;
		    info_type = Iff.bmhd_type;
		    info_comp = pic.bmhd_comp_txt;
		    info_frames = 0;
		    info_fps = 0;
		    info_time = timer.ElapsedMilliseconds;
                }
            }

	    // By this point only the still-image branches can have set retval, so this block never
	    // runs for animations. The image on screen is disposed before the new bitmap replaces it.
	    // For a 320 by 200 picture the client area becomes 350 wide and 200 plus the bar heights
	    // plus 8 high.
	    if (retval==true) {
                Console.WriteLine("Success so displaying!");
		pictureBox.Image.Dispose();
		pictureBox.Image = bimage;
		pictureBox.Size = new Size(info_w,info_h);
		pictureBox.ClientSize = new Size( info_w, info_h);
		this.ClientSize = new Size( info_w+30, info_h+menuStrip1.Height+toolStrip.Height+8);
		pictureBox.Invalidate();
		pb_centre();
	    }

            // Each player's init gets this form, and on success the player's run method becomes
            // the new thread. The Avi and Cvc branches leave the info fields untouched.
            if (file_ext.Equals("avi")) {
                Avi video = new Avi();
                if (video.init(full,this)) {
                    retval = true;
		    pictureBox.Size = new Size(video.bmhd_w,video.bmhd_h);
		    pictureBox.ClientSize = new Size( video.bmhd_w, video.bmhd_h);
		    this.ClientSize = new Size( video.bmhd_w+30, video.bmhd_h+menuStrip1.Height+toolStrip.Height+8);
		    pb_centre();
                    backgroundThread = new System.Threading.Thread(video.run);
                    backgroundThread.Start();
		    barItem[1].Image = myBitmap[1];  // since becomes unpaused
                } else {
		    MessageBox.Show("Cannot play this AVI file...","Error");
                }
            }
            if (file_ext.Equals("cvc")) {
                Cvc video = new Cvc();
                if (video.init(full,this)) {
                    retval = true;
		    pictureBox.Size = new Size(video.bmhd_w,video.bmhd_h);
		    pictureBox.ClientSize = new Size( video.bmhd_w, video.bmhd_h);
		    this.ClientSize = new Size( video.bmhd_w+30, video.bmhd_h+menuStrip1.Height+toolStrip.Height+8);
		    pb_centre();
                    backgroundThread = new System.Threading.Thread(video.run);
                    backgroundThread.Start();
		    barItem[1].Image = myBitmap[1];  // since becomes unpaused
                } else {
		    Console.WriteLine("Cannot play CVC...");
                }
            }
            // Both extensions go to the same player.
            if (file_ext.Equals("fli") || file_ext.Equals("flc")) {
                Flick flic = new Flick();
                if (flic.init(full,this)) {
                    retval = true;
		    pictureBox.Size = new Size(flic.bmhd_w,flic.bmhd_h);
		    pictureBox.ClientSize = new Size( flic.bmhd_w, flic.bmhd_h);
		    this.ClientSize = new Size( flic.bmhd_w+30, flic.bmhd_h+menuStrip1.Height+toolStrip.Height+8);
		    pb_centre();
                    backgroundThread = new System.Threading.Thread(flic.run);
                    backgroundThread.Start();
		    info_w = flic.bmhd_w;
		    info_h = flic.bmhd_h;
		    info_d = flic.bmhd_d;
		    info_type = Flick.bmhd_type;
		    info_frames = 0;
		    info_fps = 0;
		    barItem[1].Image = myBitmap[1];  // since becomes unpaused
                } else {
		    Console.WriteLine("Cannot play FLIC...");
                }
            }
            if (file_ext.Equals("anim")) {
                Anim anim = new Anim();
                if (anim.init(full,this)) {
                    retval = true;
	                Console.WriteLine("Loaded Anim... {0},{1}",anim.bmhd_w,anim.bmhd_h);
		    pictureBox.Size = new Size(anim.bmhd_w,anim.bmhd_h);
		    pictureBox.ClientSize = new Size( anim.bmhd_w, anim.bmhd_h);
		    this.ClientSize = new Size( anim.bmhd_w+30, anim.bmhd_h+menuStrip1.Height+toolStrip.Height+8);
		    pb_centre();
                    backgroundThread = new System.Threading.Thread(anim.run);
                    backgroundThread.Start();
		    info_w = anim.bmhd_w;
		    info_h = anim.bmhd_h;
		    info_d = anim.bmhd_d;
		    info_type = Anim.bmhd_type;
		    info_comp = anim.bmhd_comp_txt;
		    info_frames = 0;
		    info_fps = 0;
		    barItem[1].Image = myBitmap[1];  // since becomes unpaused
                } else {
		    Console.WriteLine("Cannot play ANIM...");
                }
            }
            } catch (IOException e) {
                Console.WriteLine("Cannot read {0}: {1}", full, e.Message);
            }

            Console.WriteLine("Window : {0} x {1}",ClientSize.Width, ClientSize.Height);
            Console.WriteLine("Picture: {0} x {1}",pictureBox.Width, pictureBox.Height);
            Console.WriteLine("Picture: {0} x {1}",pictureBox.Width, pictureBox.Height);

        }
        // The title shows the full path only after a successful load; a failed load keeps the
        // previous title.
        if (retval==true) {
        	this.Text = full + " - " + prog_name;
        }
        return retval;
    }

	/// <summary>
	/// Shows the play icon on the Play/Pause button. From a player thread it is shown only while
	/// that player is still the current one, so a player that Open or Replay has just replaced
	/// does not reset the icon of the next.
	/// </summary>
	public void set_play_button()
	{
		// The thread is captured here because inside the delegate, which runs on the UI thread,
		// CurrentThread would be the UI thread. Comparing when the delegate runs catches a player
		// that was replaced while the post was queued.
		Thread player = Thread.CurrentThread;
		if (!post(delegate { if (player == backgroundThread) barItem[1].Image = myBitmap[2]; }))
			barItem[1].Image = myBitmap[2];
	}

	/// <summary>
	/// Called by the player threads. A copy of the frame goes to the UI thread, so the player can
	/// decode the next frame into its own bitmap while this one is painted. The copy it replaces
	/// is disposed there.
	/// </summary>
	public void show_frame(Bitmap bmp)
	{
		Bitmap copy = (Bitmap)bmp.Clone();
		if (!post(delegate { Image old = pictureBox.Image; pictureBox.Image = copy; old.Dispose(); }))
			pictureBox.Image = copy;
	}

	/// <summary>
	/// Hands a change from a player thread to the UI thread and returns true. It returns false on
	/// the UI thread, or while the window has no handle yet, and the caller makes the change
	/// itself. A change that comes after the window has closed is dropped.
	/// </summary>
	bool post(MethodInvoker change)
	{
		if (!InvokeRequired)
			return false;
		try {
			// BeginInvoke queues the change and returns at once, so a player is not held up while
			// the UI thread sleeps in a stop-and-wait loop. Invoke there would leave each thread
			// waiting on the other.
			BeginInvoke(change);
		} catch (InvalidOperationException) {
		}
		return true;
	}

    public void Form1Close(object sender, System.EventArgs e)
    {
        // Runs after the window closes by any route. It only signals a live player and, unlike
        // Quit, does not wait for the thread to end.
        if (backgroundThread != null) {
            if (backgroundThread.IsAlive == true) {
        	stop_playback = true;
        	pause_playback = false;
            }
    	}
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment for the clipboard and the file dialog used
    /// here.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // An empty string tells the constructor there is no file to open.
        string myfile = "";
        if (args.Length>0) {
            myfile = args[0];
        }
        Application.EnableVisualStyles();
        Application.Run(new View(myfile));
    }
    /// <summary>
    /// Shared by the noise picture and the choice of web-page button. A static initializer runs
    /// before the first View is constructed, so both can use it.
    /// </summary>
    static Random r = new Random();
}
