// Stand-in for the BlazorDownloadFile package's script: replaces its browser side with one function that
// saves bytes as a file through a temporary <a download> link.
export function downloadFile(fileName, bytes, contentType) {
    const blob = new Blob([bytes], { type: contentType || "application/octet-stream" });
    const url = URL.createObjectURL(blob);
    const link = document.createElement("a");
    link.href = url;
    link.download = fileName;
    link.style.display = "none";
    document.body.appendChild(link);
    link.click();
    link.remove();
    // The browser reads the blob after the click returns, so the URL is released a little later.
    setTimeout(() => URL.revokeObjectURL(url), 1000);
}
