// The markdown text areas of MarkdownField. Each reports its text to its component through the
// DotNetObjectReference it was mounted with, a moment after the last keystroke or at once on flushAll.
window.dorvidexHudMarkdown = (() => {
  const fields = new Map();

  function report(textarea) {
    const field = fields.get(textarea);
    if (!field || field.timer === null) return Promise.resolve();
    clearTimeout(field.timer);
    field.timer = null;
    return field.receiver.invokeMethodAsync("OnMarkdownChanged", textarea.value);
  }

  return {
    mount(textarea, receiver, labels) {
      const field = { receiver, timer: null };
      field.input = () => {
        clearTimeout(field.timer);
        field.timer = setTimeout(() => report(textarea), 300);
      };
      textarea.addEventListener("input", field.input);
      textarea.placeholder ||= labels.placeholder;
      fields.set(textarea, field);
    },
    // A value set by the component replaces the text and any edit not yet reported.
    update(textarea, value, placeholder, labels) {
      const field = fields.get(textarea);
      if (field && textarea.value !== value) {
        clearTimeout(field.timer);
        field.timer = null;
        textarea.value = value;
      }
      textarea.placeholder = placeholder || labels.placeholder;
    },
    flushAll() {
      return Promise.all([...fields.keys()].map(report));
    },
    destroy(textarea) {
      const field = fields.get(textarea);
      if (!field) return;
      clearTimeout(field.timer);
      textarea.removeEventListener("input", field.input);
      fields.delete(textarea);
    }
  };
})();
