export function apply(language) {
  document.documentElement.lang = language;
}
