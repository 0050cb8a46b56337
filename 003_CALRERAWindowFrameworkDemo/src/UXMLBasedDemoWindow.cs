/*
 * Builds a demo window frame whose left pane lists pages from a DemoPageData asset and whose right
 * pane shows the selected page, instantiated from its UXML template. Picking a row or setting
 * SelectedPage goes through LoadPage. LoadPage clears the right pane, instantiates the page and
 * applies tooltips. It then wires any named buttons and icons on the page to context menus, modal
 * cards, window toggles, theme switches and log output. The DemoPageData setter reruns Initialize,
 * which builds the list and loads page 0 once pages exist. A separate builder assembles a fixed
 * help layout in code.
 */
#nullable enable

using UnityEditor;
using UnityEngine.UIElements;
using CALRERA.WindowFramework.Manipulators;
using UnityEngine;

namespace CALRERA.WindowFramework.Demo
{
    [UxmlElement]
    public partial class UXMLBasedDemoWindow : WindowFrame
    {
        /// <summary>
        /// Marked for serialization. LoadPage and the list callbacks read this field directly
        /// rather than through the property, so they skip the setter's side effects.
        /// </summary>
        [SerializeField]
        private DemoPageData? _demoPageData;

        /// <summary>
        /// Exposed as a UXML attribute. Assigning a non-null value rebuilds the menu and loads page
        /// 0 through Initialize. Assigning null stores null and only logs an error, so whatever
        /// page is already shown stays in place.
        /// </summary>
        [UxmlAttribute]
        public DemoPageData? DemoPageData
        {
            get => _demoPageData;
            set
            {
                _demoPageData = value;
                if (_demoPageData != null)
                {
                    Initialize();
                }
                else
                {
                    UnityEngine.Debug.LogError("DemoPageData is null");
                }
            }
        }

        /// <summary>
        /// Reads the list view's selected index. Setting it goes through LoadPage, which loads the
        /// page and then selects the matching row, so the getter returns the new value afterwards.
        /// The value must be a valid page index.
        /// </summary>
        public int SelectedPage
        {
            get => _menu.selectedIndex;
            set => LoadPage(value);
        }

        private TwoPaneSplitView _menuSplitView;
        private ScrollView _rightContent;
        private ListView _menu;
        /// <summary>
        /// Shared state for the right-click demo menu. Its equip and unequip actions set this flag,
        /// and the item lambdas read it each time they are called rather than when the menu is
        /// built.
        /// </summary>
        private bool pickaxeEquiped;

        /// <summary>
        /// Sets the frame options and builds the split view. If the data is still null here, the
        /// closing Initialize call does nothing. When the window is built from UXML, the attribute
        /// setter supplies the data later and calls Initialize again.
        /// </summary>
        public UXMLBasedDemoWindow()
        {
            Title = "Example UXML Based Help";
            AllowClose = true;
            AllowMove = true;
            AllowResize = true;
            AllowLock = true;
            Locked = false;
            MinWidth = 500;
            MinHeight = 330;
            DefaultWidth = 900;
            DefaultHeight = 530;
            StartPosition = WindowFramePosition.Center;
            AllowMultipleInstances = false;

            // The fixed pane starts 260 px wide. At the 900 px default width that leaves roughly
            // 640 px for the content pane, well above its 250 px minimum.
            _menuSplitView = new TwoPaneSplitView
            {
                fixedPaneInitialDimension = 260,
                style =
                {
                    flexGrow = 1,
                    height = new Length(100, LengthUnit.Percent)
                }
            };
            _menuSplitView.AddToClassList("help-menu-split-view");


            // Lets the content area grow, so the split view and its percentage heights have space
            // to fill.
            Content.style.flexGrow = 1;


            Content.Add(_menuSplitView);

            // Right pane, holding one instantiated page at a time. Normal white space lets long
            // page text wrap instead of running off to the right.
            _rightContent = new ScrollView
            {
                name = "helpContentScrollView",
                style =
                {
                    flexGrow = 1,
                    minWidth = 250,
                    height = new Length(100, LengthUnit.Percent),
                    whiteSpace = WhiteSpace.Normal
                }
            };

            // Left pane, the page menu. Its item callbacks and item source are set later by
            // CreateMenu.
            _menu = new ListView
            {
                name = "helpMenuListView",
                style =
                {
                    flexGrow = 1,
                    height = new Length(100, LengthUnit.Percent)
                }
            };


            // TwoPaneSplitView takes exactly two children, and their order decides which one is
            // the fixed pane; here that is the menu.
            _menuSplitView.Add(_menu);
            _menuSplitView.Add(_rightContent);

            Initialize();
        }

        /// <summary>
        /// Builds the menu and shows the first page only when the data holds at least one page.
        /// With null data the lifted comparison is false, so nothing happens and no error is
        /// logged.
        /// </summary>
        private void Initialize()
        {
            if (DemoPageData?.pages.Count > 0)
            {
                CreateMenu();
                LoadPage(0);
            }
        }

        /// <summary>
        /// Attaches demo context menus to the icons named LeftClickIcon and RightClickIcon, if
        /// either exists anywhere under this window, and skips a missing icon. The search covers
        /// the whole window, so it must run after the new page has been added to the right pane.
        /// </summary>
        private void FindContextDemos()
        {
            if (this.Q("LeftClickIcon") != null)
            {
                var element = this.Q<VisualElement>("LeftClickIcon");
                var menuConfig = new ContextMenuConfig()
                {
                    Title = "Frosty Beer",
                    Items = new System.Collections.Generic.List<ContextMenuItem>()
                    {
                        new ContextMenuItem("Drink Beer", () => { Debug.Log("Drink Beer Clicked"); }, () => true),
                        new ContextMenuItem("Crush can on forehead", () => { Debug.Log("Ouch, now you have a can sized ring on your forehead"); }, () => true),
                    }
                };
                // This icon's menu is bound to the left mouse button. Both of its items only log
                // when chosen.
                element.AddManipulator(new ContextMenuActivator(menuConfig, button: MouseButton.LeftMouse));
            }

            if (this.Q("RightClickIcon") != null)
            {
                var element = this.Q<VisualElement>("RightClickIcon");
                // Equip and Unequip set pickaxeEquiped and hand the flag, or its negation, to the
                // extra item callbacks. After Equip, Equip's callbacks return true and Unequip's
                // return false; after Unequip the results are reversed. Dig a hole also gets the
                // negated flag.
                var menuConfig = new ContextMenuConfig()
                {
                    Title = "Trusty Pickaxe",
                    Items = new System.Collections.Generic.List<ContextMenuItem>()
                    {
                        new ContextMenuItem("Equip Pickaxe", () => { pickaxeEquiped = true; Debug.Log("Equip Pickaxe Clicked"); }, () => true, () => pickaxeEquiped, () => pickaxeEquiped),
                        new ContextMenuItem("Unequip Pickaxe", () => { pickaxeEquiped = false; Debug.Log("Unequip Pickaxe Clicked"); }, () => true, () => !pickaxeEquiped, () => !pickaxeEquiped),
                        new ContextMenuItem("Dig a hole", () => { Debug.Log("Dig a hole clicked"); }, () => true, () => !pickaxeEquiped)
                    }
                };
                element.AddManipulator(new ContextMenuActivator(menuConfig, button: MouseButton.RightMouse));
            }
        }

        /// <summary>
        /// Replaces the right pane's content with the page at index, then wires the page and
        /// selects its row; the index must lie within the pages collection. Rebuild runs after
        /// SetSelection, so every visible row is rebound and carries its current index in userData.
        /// With null data the pane is left empty and an error is logged.
        /// </summary>
        private void LoadPage(int index)
        {
            // Clearing first drops the previous page and the handlers attached to its elements,
            // even when the data turns out to be null.
            _rightContent.Clear();
            if (_demoPageData == null)
            {
                Debug.LogError("DemoPageData is null, make sure you passed it in when creating the window.");
                return;
            }

            // Instantiate creates a fresh element tree on each call. Every handler below therefore
            // goes onto new elements, and handlers from earlier loads do not pile up on the same
            // buttons.
            var newPage = _demoPageData.pages[index].page.Instantiate();
            // Apply tooltips to the newly instantiated page.
            WindowFrameController.ApplyTooltips(newPage);
            _rightContent.Add(newPage);

            // Bind the demo context menus to the icons of the newly instantiated page.
            FindContextDemos();

            // Hook Theme Studio info link button
            var studioBtn = newPage.Q<Button>("LaunchThemeStudioButton");
            // This button is optional on a page. When present, it only writes an informational
            // message to the console.
            if (studioBtn != null)
            {
                studioBtn.clicked += () => Debug.Log("Theme Studio 2.0 is an Editor-time WYSIWYG tool accessible via the Unity Editor menu bar.");
            }

            BindModalExamples(newPage);
            BindVisualScriptingDemo(newPage);

            _menu.SetSelection(index);
            _menu.Rebuild();
        }

        /// <summary>
        /// Wires the two modal demo buttons if the page has them. Each click fetches the controller
        /// at click time and does nothing when there is none.
        /// </summary>
        private void BindModalExamples(VisualElement page)
        {
            var queueExampleButton = page.Q<Button>("ShowModalQueueExample");
            if (queueExampleButton != null)
            {
                queueExampleButton.clicked += () =>
                {
                    var controller = WindowFrameController.Instance;
                    if (controller == null) return;

                    // Queues six cards in this order, with one ShowModal call each. The card
                    // variable is declared inside the loop, so each Continue button removes its
                    // own card, while Cancel asks the controller to close all modal cards at once.
                    foreach (string title in new[] { "Welcome", "Reminder", "Custom form", "Small announcement", "Another reminder", "Last message" })
                    {
                        var card = new CardElement { Title = title, ShowFooter = true };
                        // Caps each card at 40% of its container's width.
                        card.style.maxWidth = Length.Percent(40);
                        // Rich text is turned off for this label, so any markup in its text is
                        // shown exactly as typed.
                        card.Body.Add(new Label("Each message is its own card. You can close any visible dismissible card while reading the first. A closing card fades in place; only after removal do the remaining cards slide upward.") { enableRichText = false });

                        // Only the card titled Custom form gets an input field. The check is an
                        // exact, case-sensitive match against the titles in the array above.
                        if (title == "Custom form")
                        {
                            card.Body.Add(new TextField("Your response"));
                        }

                        card.Footer.Add(new Button(() => controller.RemoveModalCard(card)) { text = "Continue" });
                        card.Footer.Add(new Button(() => controller.CloseAllModals()) { text = "Cancel entire sequence" });

                        controller.ShowModal(card);
                    }
                };
            }

            var scrollingModalButton = page.Q<Button>("ShowLargeModalExample");
            if (scrollingModalButton != null)
            {
                scrollingModalButton.clicked += () =>
                {
                    var controller = WindowFrameController.Instance;
                    if (controller == null) return;

                    // A single card with the close, dismiss and outside-dismiss options all set
                    // false, which leaves the footer button as the only exit this code provides.
                    // The 80 labels below give it a long body.
                    var card = new CardElement
                    {
                        Title = "Required scrolling form",
                        ShowFooter = true,
                        ShowCloseButton = false,
                        AllowDismiss = false,
                        AllowOutsideDismiss = false
                    };
                    card.style.maxWidth = Length.Percent(40);

                    for (int i = 1; i <= 80; i++)
                    {
                        card.Body.Add(new Label($"Form content line {i}"));
                    }

                    card.Footer.Add(new Button(() => controller.RemoveModalCard(card)) { text = "Acknowledge and close" });
                    controller.ShowModal(card);
                };
            }
        }

        /// <summary>
        /// Wires the visual scripting demo buttons on a page. Each handler is optional and writes a
        /// short result line to the VsLogOutputLabel label when that label exists; a missing label
        /// means no output rather than an error. The label is looked up once here and captured by
        /// every handler.
        /// </summary>
        private void BindVisualScriptingDemo(VisualElement page)
        {
            // 1. Get visual scripting log console
            var logLabel = page.Q<Label>("VsLogOutputLabel");

            // 2. Open Sample Graph Button
            var openSampleGraphBtn = page.Q<Button>("VsOpenSampleGraphButton");
            if (openSampleGraphBtn != null)
            {
                openSampleGraphBtn.clicked += () =>
                {
                    // Only reports an asset path as text; nothing is opened or loaded.
                    if (logLabel != null)
                        logLabel.text = $"[ScriptGraphAsset] Sample graph is accessible at: Assets/DrabeVia/WIndowFramework/Demo/VisualScripting/WindowFramework_SampleGraph.asset";
                };
            }

            // 3. Toggle Window Unit Demo (toggle secondary window if exists, otherwise notify)
            var toggleWindowBtn = page.Q<Button>("VsToggleDemoWindowBtn");
            if (toggleWindowBtn != null)
            {
                toggleWindowBtn.clicked += () =>
                {
                    // Picks the first registered frame other than this one. With no controller,
                    // the null-conditional yields null and the else branch reports that.
                    var secondaryWindow = WindowFrameController.Instance?.ActiveWindowFrames.Find(w => w != this);
                    if (secondaryWindow != null)
                    {
                        // A frame counts as shown only if it is visible and its resolved display
                        // is Flex; in every other case Show is called. For example, a visible
                        // frame whose display is None gets shown, not hidden.
                        if (secondaryWindow.visible && secondaryWindow.resolvedStyle.display == DisplayStyle.Flex)
                        {
                            secondaryWindow.Hide();
                        }
                        else
                        {
                            secondaryWindow.Show();
                        }
                        // The reported state is visible as read right after the Hide or Show call.
                        if (logLabel != null)
                            logLabel.text = $"[ToggleWindowUnit] Toggled window '{secondaryWindow.Title}' (Now: {(secondaryWindow.visible ? "Visible" : "Hidden")})";
                    }
                    else
                    {
                        if (logLabel != null)
                            logLabel.text = $"[ToggleWindowUnit] No secondary window found. Open Settings or another window to toggle.";
                    }
                };
            }

            // 4. Open Settings Window Unit
            var openSettingsBtn = page.Q<Button>("VsOpenSettingsBtn");
            if (openSettingsBtn != null)
            {
                openSettingsBtn.clicked += () =>
                {
                    // The log line is written even when there is no controller and no window was
                    // opened.
                    WindowFrameController.Instance?.OpenSettingsWindow();
                    if (logLabel != null)
                        logLabel.text = $"[OpenSettingsWindowUnit] Executed: Settings window opened.";
                };
            }

            // 5. Get Window State Unit
            var getStateBtn = page.Q<Button>("VsQueryStateBtn");
            if (getStateBtn != null)
            {
                getStateBtn.clicked += () =>
                {
                    // Takes the first frame flagged Active and falls back to this window when
                    // there is no controller, no list or no match. F0 rounds the resolved position
                    // and size to whole pixels, so a left of 12.6 prints as 13.
                    var win = WindowFrameController.Instance?.ActiveWindowFrames?.Find(w => w.Active) ?? this;
                    if (logLabel != null)
                        logLabel.text = $"[GetWindowStateUnit] Title: '{win.Title}', Visible: {win.visible}, Pos: ({win.resolvedStyle.left:F0}, {win.resolvedStyle.top:F0}), Size: {win.resolvedStyle.width:F0}x{win.resolvedStyle.height:F0}";
                };
            }

            // 6. Set Theme Unit (Dark)
            var setDarkThemeBtn = page.Q<Button>("VsThemeDarkBtn");
            if (setDarkThemeBtn != null)
            {
                setDarkThemeBtn.clicked += () =>
                {
                    var themeData = WindowFrameController.Instance?.themeData;
                    if (themeData != null)
                    {
                        // Case-insensitive substring match, where the first theme whose name
                        // contains dark wins; a theme named Midnight DARK would match. If none
                        // matches, the active index is left unchanged and the log still names the
                        // current theme.
                        int darkIdx = themeData.Themes.FindIndex(t => t.name.IndexOf("dark", System.StringComparison.OrdinalIgnoreCase) >= 0);
                        if (darkIdx >= 0)
                        {
                            themeData.ActiveThemeIndex = darkIdx;
                        }
                        if (logLabel != null)
                            logLabel.text = $"[SetThemeByNameUnit] Switched active theme to: '{themeData.Themes[themeData.ActiveThemeIndex].name}'";
                    }
                };
            }

            // 7. Set Theme Unit (Light)
            var setLightThemeBtn = page.Q<Button>("VsThemeLightBtn");
            if (setLightThemeBtn != null)
            {
                setLightThemeBtn.clicked += () =>
                {
                    var themeData = WindowFrameController.Instance?.themeData;
                    if (themeData != null)
                    {
                        // Same search as the dark button, but for names containing light. The
                        // first match wins, so a theme named Light Blue listed before one named
                        // Light is the one chosen.
                        int lightIdx = themeData.Themes.FindIndex(t => t.name.IndexOf("light", System.StringComparison.OrdinalIgnoreCase) >= 0);
                        if (lightIdx >= 0)
                        {
                            themeData.ActiveThemeIndex = lightIdx;
                        }
                        if (logLabel != null)
                            logLabel.text = $"[SetThemeByNameUnit] Switched active theme to: '{themeData.Themes[themeData.ActiveThemeIndex].name}'";
                    }
                };
            }

            // 8. Set Theme Unit (Default)
            var setDefaultThemeBtn = page.Q<Button>("VsThemeResetBtn");
            if (setDefaultThemeBtn != null)
            {
                setDefaultThemeBtn.clicked += () =>
                {
                    // Both the controller and its theme data may be null. The reset is skipped in
                    // that case, but the success message is still written.
                    WindowFrameController.Instance?.themeData?.SetToDefaultTheme();
                    if (logLabel != null)
                        logLabel.text = $"[SetDefaultThemeUnit] Theme successfully reset to default.";
                };
            }

            // 9. Show Context Menu Unit
            var triggerContextMenuBtn = page.Q<Button>("VsTriggerContextBtn");
            if (triggerContextMenuBtn != null)
            {
                triggerContextMenuBtn.clicked += () =>
                {
                    // The config is built fresh on each click. Action 2 looks up the active frame
                    // when the item is chosen, not when the menu opens.
                    var menuConfig = new ContextMenuConfig()
                    {
                        Title = "Visual Scripting Menu",
                        Items = new System.Collections.Generic.List<ContextMenuItem>
                        {
                            new ContextMenuItem("Action 1: Log Success", () => { if (logLabel != null) logLabel.text = $"[ShowContextMenuUnit] Action 1 selected!"; }),
                            new ContextMenuItem("Action 2: Ping Active", () => { var activeWin = WindowFrameController.Instance?.ActiveWindowFrames?.Find(w => w.Active); if (logLabel != null) logLabel.text = $"[ShowContextMenuUnit] Active Window: '{activeWin?.Title ?? "None"}'"; }),
                            new ContextMenuItem(), // Divider
                            new ContextMenuItem("Dismiss", () => { if (logLabel != null) logLabel.text = $"[DismissContextMenuUnit] Menu dismissed."; })
                        }
                    };

                    // Shows a new menu object at the fixed point 350, 250 inside the controller's
                    // root element. Without a root element nothing is shown and nothing is logged.
                    if (WindowFrameController.Instance?.RootElement != null)
                    {
                        var menu = new WindowFrameContextMenu();
                        menu.Show(new Vector2(350, 250), menuConfig, WindowFrameController.Instance.RootElement, null);
                        if (logLabel != null)
                            logLabel.text = $"[ShowContextMenuUnit] Floating context menu triggered at (350, 250).";
                    }
                };
            }
        }

        /// <summary>
        /// Creates the menu for the UXML Based Help window. Allows the user to select the different pages
        /// between Help, Theme Studio, etc...
        /// </summary>
        private void CreateMenu()
        {
            // Changes the list's name from the one set in the constructor.
            _menu.name = "helpMenu";
            // Creates one row shell: a container with the item class and a label with the label
            // class. The list view reuses these rows for different items, so nothing page-specific
            // is set here.
            _menu.makeItem = () =>
            {
                var container = new VisualElement();
                container.AddToClassList("help-menu-item");
                var menuItem = new Label();
                menuItem.AddToClassList("help-menu-item--label");
                container.Add(menuItem);
                // One click handler per row, made once: it loads the page of the item the row is
                // bound to now, since rows are rebound on every page load and when recycled.
                container.AddManipulator(new Clickable(() => { LoadPage((int)container.userData); }));
                return container;
            };

            // Fills a row for the page at index, putting menuText into the label and the index
            // into userData, where the row's click handler reads it. The ! relies on data being
            // set, and itemsSource is assigned only when it is. If the row has no label, userData
            // is left as it was.
            _menu.bindItem = (element, index) =>
            {
                var container = element as VisualElement;
                var label = container.Q<Label>();
                var demoPage = _demoPageData!.pages[index];
                if (label != null)
                {
                    label.text = demoPage.menuText;
                    container.userData = index;
                }
            };
            // Every row is 60 px high, so fewer than nine rows fit in the 530 px default window
            // height before the list scrolls.
            _menu.fixedItemHeight = 60;

            // With null data the source stays unset and the list shows no rows.
            if (_demoPageData != null)
            {
                _menu.itemsSource = _demoPageData.pages;
            }
        }

        /// <summary>
        /// Builds a static help layout in code. A header row holds a logo, two title labels, a
        /// website button and a link. A bordered section below holds a heading, a text block, link
        /// lines from CreateHelpLine and a clickable image. Images come from Resources, whose Load
        /// returns null for a missing path, leaving the element without a background.
        /// </summary>
        private VisualElement CreateHelpUI()
        {
            var container = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Column,
                    flexGrow = 1
                }
            };

            var topLine = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                }
            };

            var logo = Resources.Load<Texture2D>("WindowFramework/Images/gwlogo-v4-512");
            var icon = new VisualElement
            {
                style =
                {
                    minWidth = 100,
                    minHeight = 100,
                    width = 100,
                    height = 100,
                    marginLeft = 5,
                    backgroundImage = logo
                }
            };
            topLine.Add(icon);

            var rightSide = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Column,
                    marginTop = 5,
                }
            };
            topLine.Add(rightSide);

            var companyName = new Label("Example Studio")
            {
                style =
                {
                    fontSize = 28,
                    marginLeft = 5,
                    unityFontStyleAndWeight = FontStyle.Bold
                }
            };
            rightSide.Add(companyName);

            var productLabel = new Label("Window Framework for Unity UI Toolkit")
            {
                style =
                {
                    fontSize = 20,
                    marginLeft = 10,
                    unityFontStyleAndWeight = FontStyle.Bold
                }
            };
            rightSide.Add(productLabel);

            var buttonLine = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    justifyContent = Justify.FlexStart,
                    alignItems = Align.Center
                }
            };

            // The button and the rich-text link beside it open the same address. The link is added
            // to the row first, so it sits to the left of the button.
            var button = new Button(() =>
            {
                Application.OpenURL($"https://www.example-studio.example/");
            })
            {
                text = "Open Website",
                style =
                {
                    marginLeft = 5,
                    paddingLeft = 10,
                    paddingRight = 10,
                    paddingTop = 5,
                    paddingBottom = 5
                }
            };
            var link = new Label()
            {
                text = $"<a href=\"https://www.example-studio.example/\" title=\"Open the Example Studio Website\">https://www.example-studio.example</a>",
                style =
                {
                    marginLeft = 10,
                    unityFontStyleAndWeight = FontStyle.Bold,
                    fontSize = 14,
                },
            };

            buttonLine.Add(link);
            buttonLine.Add(button);
            rightSide.Add(buttonLine);

            container.Add(topLine);

            // Column section under the header, set off by a one-pixel grey top border. Hidden
            // overflow clips any content that does not fit instead of letting it spill out.
            var secondLine = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Column,
                    flexGrow = 1,
                    borderTopWidth = 1,
                    borderTopColor = Color.grey,
                    paddingTop = 10,
                    paddingBottom = 10,
                    paddingLeft = 10,
                    paddingRight = 10,
                    overflow = Overflow.Hidden,
                }
            };

            container.Add(secondLine);

            secondLine.Add(new Label("Help Content")
            {
                style =
                {
                    fontSize = 18,
                    unityFontStyleAndWeight = FontStyle.Bold,
                    marginBottom = 10
                }
            });

            // Normal white space lets the text wrap, and the embedded line breaks keep its three
            // sentences on separate lines.
            secondLine.Add(new Label(
                    "We are here if you need help with one of our assets.\nBelow are several self-help locations to get you started.\nIf you still need help, you can call us at: <b>(555) 010-0199</b> Mon-Fri 10am-4pm PST")
            {
                style =
                {
                    flexWrap = Wrap.Wrap,
                    whiteSpace = WhiteSpace.Normal,
                    marginBottom = 10,
                    marginLeft = 5
                },
            });
            secondLine.Add(CreateHelpLine("Online Documentation: ", "https://www.example-studio.example/window-framework-for-ui-toolkit/"));
            secondLine.Add(CreateHelpLine("Online Support: ", "https://www.example-studio.example/support"));
            secondLine.Add(CreateHelpLine("Email Support: ", "mailto:support@example-studio.example"));
            secondLine.Add(CreateHelpLine("Twitter: ", "https://twitter.com/DrabeVia"));
            secondLine.Add(CreateHelpLine("YouTube Channel: ", "https://www.youtube.com/@DrabeVia"));

            secondLine.Add(new Label
            {
                text = "Check out our other assets:",
                style =
                {
                    fontSize = 18,
                    unityFontStyleAndWeight = FontStyle.Bold,
                    marginTop = 10
                }
            });
            // Rounded, grey-bordered row that centres its single image.
            var thirdLine = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    justifyContent = Justify.Center,
                    borderTopWidth = 1,
                    borderBottomWidth = 1,
                    borderLeftWidth = 1,
                    borderRightWidth = 1,
                    borderBottomLeftRadius = 10,
                    borderBottomRightRadius = 10,
                    borderTopLeftRadius = 10,
                    borderTopRightRadius = 10,
                    borderBottomColor = Color.grey,
                    borderRightColor = Color.grey,
                    borderLeftColor = Color.grey,
                    borderTopColor = Color.grey,
                    paddingTop = 10,
                    paddingBottom = 10,
                    paddingLeft = 10,
                    paddingRight = 10,
                    overflow = Overflow.Hidden,
                }
            };

            var advert = new VisualElement
            {
                style =
                {
                    width = 128,
                    height = 128,
                    marginLeft = 10,
                    marginRight = 10,
                    backgroundImage = Resources.Load<Texture2D>("WindowFramework/Images/window-framework-logo-v2")
                }
            };
            // The image works as a link. MouseDownEvent is not filtered by button here, so a press
            // with any mouse button opens the address.
            advert.RegisterCallback<MouseDownEvent>((evt) => { Application.OpenURL("https://prf.hn/l/AFFILIATE_ID/"); });

            thirdLine.Add(advert);
            secondLine.Add(thirdLine);

            return container;
        }

        /// <summary>
        /// Returns a one-label row: the caption in bold, followed by an anchor whose visible text
        /// is the link itself, so the link string appears twice in the markup. Both tags depend on
        /// the label rendering rich text. For example, the caption Email Support: with a mailto
        /// link shows the bold caption and then the mailto address as link text.
        /// </summary>
        private VisualElement CreateHelpLine(string label, string link)
        {
            string text = $"<b>{label}</b><a href=\"{link}\">{link}</a>";
            var lineContainer = new VisualElement()
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    alignContent = Align.Center,
                    marginTop = 5
                }
            };
            var labelElement = new Label()
            {
                text = text,
                style =
                {
                    alignContent = Align.Center,
                    fontSize = 14
                }
            };
            lineContainer.Add(labelElement);
            return lineContainer;
        }
    }
}
