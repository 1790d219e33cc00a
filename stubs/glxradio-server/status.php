<?php
// Stand-in for the LANVEDOR Radio web application: answers whether it runs and may write its data folder.
require __DIR__ . '/lib.php';
header('Content-Type: application/json');
$daten = glxr_daten();
if (!is_dir($daten)) @mkdir($daten, 0775, true);
echo json_encode(['ok' => true, 'version' => GLXR_VERSION, 'schreibbar' => is_dir($daten) && is_writable($daten)]);
