// Sets the page language and, where the page has them, the loading text and failure message.
export function apply(language, loadingText, failureText) {
  document.documentElement.lang = language;
  const loading = document.getElementById("app-loading");
  if (loading && loadingText) loading.textContent = loadingText;
  const failure = document.getElementById("app-failure");
  if (failure && failureText) failure.textContent = failureText;
}
