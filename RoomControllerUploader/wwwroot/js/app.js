// Room Controller Uploader page helpers: window.TelroFen, called by the components through IJSRuntime
// ("TelroFen.<name>") or from inline handlers rendered in the markup.
(function () {
    "use strict";

    let toggleResourcesRef = null;
    let toggleResourcesListening = false;

    window.TelroFen = {
        // PortComComponent's chevron: shows/hides the element with the given id (class displayNone, data-visible)
        // and swaps the icon between hiddenIcon (element hidden) and shownIcon (element shown).
        ToggleVisibility: function (el, id, hiddenIcon, shownIcon) {
            const target = document.getElementById(id);
            if (!target) return;
            const hide = target.getAttribute("data-visible") !== "false";
            target.setAttribute("data-visible", hide ? "false" : "true");
            target.classList.toggle("displayNone", hide);
            if (el && el.classList) {
                el.classList.toggle(hiddenIcon, hide);
                el.classList.toggle(shownIcon, !hide);
            }
        },

        // DebugComponent: alt+r calls the .NET method ToggleResources on the last reference given.
        // Called once without a reference (only installs the key handler), then with a DotNetObjectReference.
        RegisterToggleResources: function (dotnetRef) {
            if (dotnetRef) toggleResourcesRef = dotnetRef;
            if (toggleResourcesListening) return;
            toggleResourcesListening = true;
            document.addEventListener("keydown", function (e) {
                if (!e.altKey || e.ctrlKey || e.metaKey || ((e.key || "").toLowerCase() !== "r" && e.code !== "KeyR")) return;
                if (!toggleResourcesRef) return;
                e.preventDefault();
                toggleResourcesRef.invokeMethodAsync("ToggleResources").catch(function () { toggleResourcesRef = null; });
            });
        },

        // BaseComponent.JsFocusControl(elementId)
        FocusControl: function (id) {
            const el = document.getElementById(id);
            if (el && typeof el.focus === "function") el.focus();
        },

        // BaseComponent.JsScrollBottom(elementId)
        ScrollBottom: function (id) {
            const el = document.getElementById(id);
            if (el) el.scrollTop = el.scrollHeight;
        }
    };
})();
