// Page functions the program calls through IJSRuntime.

// Native <dialog> elements: open as modal, close.
function showDialog(dialog) { if (!dialog.open) dialog.showModal(); }
function closeDialog(dialog) { if (dialog.open) dialog.close(); }
function showIfClosed(dialog) { if (!dialog.open) dialog.showModal(); }
function closeIfShown(dialog) { if (dialog.open) dialog.close(); }
function ShowConfirmAppExitDialog() { showDialog(document.getElementById("ConfirmExitDialogRoot")); }
function scrollToTop(element) { element.scrollTop = 0; }

// Form check: shows the browser's messages for empty required fields and tells if all are valid.
function ReportValidity(formId) { return document.getElementById(formId).reportValidity(); }

// The main screen's steps are the .carousel-item elements in page order.
function setActiveCarouselIndex(index) {
    document.querySelectorAll(".carousel-item").forEach((item, i) => item.classList.toggle("active", i === index));
}
function getActiveCarouselId() {
    const item = document.querySelector(".carousel-item.active");
    return item ? item.id : "";
}

// Text areas and inputs by id.
function GetValue(id) { return document.getElementById(id).value; }
function setValueInJavaScript(id, value) { document.getElementById(id).value = value; }
function GetSelectionStart(id) { return document.getElementById(id).selectionStart; }
function GetSelectionEnd(id) { return document.getElementById(id).selectionEnd; }
function SetSelection(id, start, end) {
    const element = document.getElementById(id);
    element.focus();
    element.setSelectionRange(start, end);
}
// Replaces the whole text as one edit the browser's undo can take back; change tells the page's
// binding of the new text (as Undo does).
function SetUndoableText(id, text) {
    const element = document.getElementById(id);
    element.focus();
    element.select();
    if (!document.execCommand("insertText", false, text)) {
        element.value = text;
    }
    element.dispatchEvent(new Event("change", { bubbles: true }));
}
function Undo(id) {
    const element = document.getElementById(id);
    element.focus();
    document.execCommand("undo");
    element.dispatchEvent(new Event("change", { bubbles: true }));
}
function AutoScroll(id) {
    const element = document.getElementById(id);
    element.scrollTop = element.scrollHeight;
}
