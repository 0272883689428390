<?php
// Stand-in for the product's HTML exporter: connects to the export process's pipe (a Unix socket on Linux),
// reads the 36-byte names of the packet files it sends until the pipe closes, and renders the items of
// each packet (a search response in XML) into one HTML file, SearchPreview.html, in the report directory.
// Arguments: <downloadGUID> <reportDirectory> <pages> <unused> <applicationType> <webServicePort> <restoreFolder>
list(, $downloadGuid, $reportDirectory) = $argv;

$pipe = stream_socket_client("unix:///tmp/CoreFxPipe_" . $downloadGuid, $errorCode, $errorMessage, 10);
if ($pipe === false) {
    fwrite(STDERR, "Unable to connect to the pipe: $errorMessage\n");
    exit(1);
}

function text($value)
{
    return htmlspecialchars((string)$value, ENT_QUOTES);
}

$items = '';
$count = 0;
while (true) {
    $packetName = '';
    while (strlen($packetName) < 36 && !feof($pipe)) {
        $packetName .= fread($pipe, 36 - strlen($packetName));
    }
    if (strlen($packetName) < 36) {
        break;
    }
    $response = simplexml_load_file($reportDirectory . DIRECTORY_SEPARATOR . $packetName);
    foreach ($response->searchResult->resultItem->GResultItem as $item) {
        $count++;
        $items .= "<div class='item'><h3>" . text($item->documentId) . "</h3>";
        if ((string)$item->viewsourceurl !== '') {
            $items .= "<p><a href='" . text($item->viewsourceurl) . "'>View source</a></p>";
        }
        $items .= "<table>";
        foreach ($item->customProperties->nameValues->NameValueMap as $property) {
            $name = (string)$property->name;
            if ($name === 'TAGHISTORY') {
                continue;
            }
            // UserTagHistory and UserComments arrive as HTML built by the export process
            $value = in_array($name, array('UserTagHistory', 'UserComments')) ? (string)$property->value : text($property->value);
            $items .= "<tr><th>" . text($name) . "</th><td>" . $value . "</td></tr>";
        }
        $items .= "</table></div>\n";
    }
}
fclose($pipe);

file_put_contents($reportDirectory . DIRECTORY_SEPARATOR . "SearchPreview.html",
    "<html><head><meta charset='utf-8'><title>Search preview</title></head><body>\n" .
    "<p>Items: $count</p>\n" . $items . "</body></html>\n");
